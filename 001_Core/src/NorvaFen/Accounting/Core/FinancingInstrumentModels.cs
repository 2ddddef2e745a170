/*
 * Defines financing instruments, either borrowings or loans given, as a draft for input and a
 * snapshot for stored state, and validates drafts. DemandDraft checks identity, kind, currency,
 * dates and principal in that order. It throws InvalidOperationException at the first failure.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class FinancingInstrumentKinds
    {
        public const string Borrowing = "Borrowing";
        public const string LoanReceivable = "LoanReceivable";

        /// <summary>
        /// Treats null as empty, trims, then requires an exact, case-sensitive match. Example: "
        /// Borrowing " returns "Borrowing", while "borrowing" throws.
        /// </summary>
        public static string Demand(string v)
        {
            v = (v ?? string.Empty).Trim();

            if (v != Borrowing && v != LoanReceivable)
            {
                throw new InvalidOperationException("Unsupported financing instrument kind.");
            }

            return v;
        }
    }

    public sealed class FinancingInstrumentDraft
    {
        public long OrganizationId { get; set; }
        public string StableUid { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public long CounterpartyId { get; set; }
        public string CurrencyCode { get; set; }
        public DateTime StartDateLocal { get; set; }
        public DateTime MaturityDateLocal { get; set; }
        public long CommittedPrincipalMinor { get; set; }
        public string Memo { get; set; }
    }

    /// <summary>
    /// The snapshot adds an Id and a State. Nothing in this file validates or sets them.
    /// </summary>
    public sealed class FinancingInstrumentSnapshot
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public long OrganizationId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public long CounterpartyId { get; set; }
        public string CurrencyCode { get; set; }
        public DateTime StartDateLocal { get; set; }
        public DateTime MaturityDateLocal { get; set; }
        public long CommittedPrincipalMinor { get; set; }
        public string State { get; set; }
    }

    public static class FinancingInstrumentPolicy
    {
        public static void DemandDraft(FinancingInstrumentDraft d)
        {
            // A null draft, non-positive IDs and blank identity strings are caught together and
            // give the same message.
            if (d == null ||
                d.OrganizationId <= 0L ||
                d.CounterpartyId <= 0L ||
                string.IsNullOrWhiteSpace(d.StableUid) ||
                string.IsNullOrWhiteSpace(d.Code) ||
                string.IsNullOrWhiteSpace(d.Name))
            {
                throw new InvalidOperationException("Financing instrument identity is incomplete.");
            }

            // The trimmed return value is discarded, so a kind with surrounding spaces passes
            // while the draft keeps the untrimmed value.
            FinancingInstrumentKinds.Demand(d.Kind);

            // Only the trimmed length is checked, not letters or case, so "usd" or "123" pass.
            if (string.IsNullOrWhiteSpace(d.CurrencyCode) ||
                d.CurrencyCode.Trim().Length != 3)
            {
                throw new InvalidOperationException("Financing currency is invalid.");
            }

            // A default DateTime counts as missing. Maturity must be strictly later than start, so
            // equal values fail.
            if (d.StartDateLocal == default(DateTime) ||
                d.MaturityDateLocal <= d.StartDateLocal)
            {
                throw new InvalidOperationException("Financing dates are invalid.");
            }

            // A zero principal is rejected along with negatives.
            if (d.CommittedPrincipalMinor <= 0L)
            {
                throw new InvalidOperationException("Committed principal must be positive.");
            }
        }
    }
}
