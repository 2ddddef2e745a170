/*
 * Plain input and row types for organizations, counterparties and contracts in the business
 * directory. They do no validation themselves. BusinessDirectoryPolicy holds matching checks for
 * currency, counterparty type and display name.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class OrganizationDirectoryDraft
    {
        public string DisplayName { get; set; }
        public string LegalName { get; set; }
        public string LegalForm { get; set; }
        public string TaxId { get; set; }
        public string VatNumber { get; set; }
        public string LegalAddress { get; set; }
        public string ActualAddress { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string DirectorName { get; set; }
        public string AccountantName { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Defaults to UAH when the caller sets nothing. The value is not normalized here.
        /// </summary>
        public string DefaultCurrencyCode { get; set; } = "UAH";
    }

    public sealed class CounterpartyDirectoryDraft
    {
        public string DisplayName { get; set; }
        public string LegalName { get; set; }
        public string CounterpartyType { get; set; }
        public string TaxId { get; set; }
        public string VatNumber { get; set; }
        public string LegalAddress { get; set; }
        public string ActualAddress { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string ContactPerson { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// New counterparties default to resident unless this is set to false.
        /// </summary>
        public bool IsResident { get; set; } = true;
    }

    public sealed class ContractDirectoryDraft
    {
        public long OrganizationId { get; set; }
        public long CounterpartyId { get; set; }
        public string ContractType { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// Nullable, so a contract can be held without a date.
        /// </summary>
        public DateTime? ContractDate { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// Uses the same UAH default as the organization draft.
        /// </summary>
        public string CurrencyCode { get; set; } = "UAH";
    }

    public sealed class BusinessDirectoryRow
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public string DisplayName { get; set; }
        public string LegalName { get; set; }
        public string TypeOrLegalForm { get; set; }
        public string TaxId { get; set; }
        public string VatNumber { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// Returns the display name, or an empty string when it is null, so callers that format the
        /// row never get null.
        /// </summary>
        public override string ToString()
        {
            return DisplayName ?? string.Empty;
        }
    }
}
