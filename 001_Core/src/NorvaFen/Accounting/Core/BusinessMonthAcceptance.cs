/*
 * Validation helpers and data shapes for accepting a business month. A run, identified by
 * organization, year and month, holds numbered checks and artifacts that each carry a SHA-256,
 * along with failure counts, a run hash and a freshness flag. Further shapes carry an export
 * manifest, workbench rows, a freshness answer and a recovery report.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public static class BusinessMonthAcceptancePolicy
    {
        public static void DemandPeriod(long organizationId, int year, int month)
        {
            // Rejects non-positive organization ids, years outside 2000..2200 inclusive, and
            // months outside 1..12.
            if (organizationId <= 0 || year < 2000 || year > 2200 || month < 1 || month > 12)
            {
                throw new InvalidOperationException("Business-month acceptance identity is invalid.");
            }
        }

        public static string DemandCode(string value)
        {
            // The trimmed code must be 1..96 characters long; null and whitespace-only both throw.
            string x = (value ?? "").Trim();
            if (x.Length <= 0 || x.Length > 96)
            {
                throw new InvalidOperationException("Acceptance check code is required and <=96 chars.");
            }
            return x;
        }

        /// <summary>
        /// Trims and lower-cases before checking. An uppercase 64-character digest, like the
        /// BitConverter output built elsewhere in this namespace, is accepted and returned in
        /// lowercase.
        /// </summary>
        public static string DemandSha(string value)
        {
            string x = (value ?? "").Trim().ToLowerInvariant();
            if (x.Length != 64)
            {
                throw new InvalidOperationException("SHA-256 must contain 64 hex chars.");
            }
            foreach (char c in x)
            {
                // Uri.IsHexDigit accepts only 0-9, a-f and A-F. Any other character, such as 'g'
                // or a space inside the value, throws.
                if (!Uri.IsHexDigit(c))
                {
                    throw new InvalidOperationException("SHA-256 must be hexadecimal.");
                }
            }
            return x;
        }
    }

    public sealed class BusinessMonthAcceptanceRun
    {
        public long Id { get; set; }
        public long OrganizationId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public string State { get; set; }
        public long? SourcePeriodCloseRunId { get; set; }
        /// <summary>
        /// Failures are counted separately by severity. The workbench row repeats these counts
        /// alongside the check and artifact counts.
        /// </summary>
        public int BlockerFailCount { get; set; }
        public int WarningFailCount { get; set; }
        public string RunSha256 { get; set; }
        public bool IsFresh { get; set; }
        public List<BusinessMonthAcceptanceCheck> Checks { get; set; } = new List<BusinessMonthAcceptanceCheck>();
        public List<BusinessMonthAcceptanceArtifact> Artifacts { get; set; } = new List<BusinessMonthAcceptanceArtifact>();
    }

    public sealed class BusinessMonthAcceptanceCheck
    {
        public int LineNo { get; set; }
        public string CheckCode { get; set; }
        public string Category { get; set; }
        public string Severity { get; set; }
        public string Result { get; set; }
        public string Message { get; set; }
        public string SourceKind { get; set; }
        public string SourceRef { get; set; }
        public string LineSha256 { get; set; }
    }

    public sealed class BusinessMonthAcceptanceArtifact
    {
        public int LineNo { get; set; }
        public string ArtifactKind { get; set; }
        public string ArtifactRef { get; set; }
        public string ArtifactSha256 { get; set; }
    }

    public sealed class BusinessMonthExportManifest
    {
        public long RunId { get; set; }
        public string RunSha256 { get; set; }
        public string ManifestSha256 { get; set; }
        public List<string> Lines { get; set; } = new List<string>();
    }

    public sealed class BusinessMonthWorkbenchRow
    {
        public long RunId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public string State { get; set; }
        public bool IsFresh { get; set; }
        public int BlockerFailCount { get; set; }
        public int WarningFailCount { get; set; }
        public int CheckCount { get; set; }
        public int ArtifactCount { get; set; }
        public string RunSha256 { get; set; }
        public DateTime? FinalizedAtUtc { get; set; }
    }

    public sealed class BusinessMonthFreshness
    {
        public long RunId { get; set; }
        public bool IsFresh { get; set; }
    }

    public sealed class BusinessMonthRecoveryReport
    {
        public long DraftRuns { get; set; }
        public long FinalizedWithoutArtifacts { get; set; }
        public long StaleFinalizedRuns { get; set; }

        /// <summary>
        /// Only runs finalized without artifacts make the report unhealthy. Draft and stale
        /// finalized runs are counted but do not affect Healthy.
        /// </summary>
        public bool Healthy => FinalizedWithoutArtifacts == 0;
    }
}
