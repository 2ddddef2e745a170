/*
 * Holds one audited month: its period state, an optional close pack with evidence state and hash,
 * an optional manifest, and close and reopen times.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public sealed class MonthEndAuditRow{ public int Year{get;set;}public int Month{get;set;}public string PeriodState{get;set;}
        public long? ClosePackId{get;set;}public string CloseEvidenceState{get;set;}public string ClosePackSha256{get;set;}
        public long? ManifestId{get;set;}public string ManifestSha256{get;set;}public DateTime? ClosedAtUtc{get;set;}public DateTime? ReopenedAtUtc{get;set;}}
}
