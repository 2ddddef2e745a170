/*
 * Defines the shapes of a snapshot showing how records from the integration source map onto local
 * organizations, counterparties and money account dimensions. Each row is tied to a connection and
 * flagged active or inactive. No validation or lookup logic lives here.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingIntegrationMappingSnapshot
    {
        public List<NorvafenOrganizationMappingRow> Organizations { get; set; } = new List<NorvafenOrganizationMappingRow>();
        public List<NorvafenCounterpartyMappingRow> Counterparties { get; set; } = new List<NorvafenCounterpartyMappingRow>();
        public List<NorvafenMoneyAccountMappingRow> MoneyAccounts { get; set; } = new List<NorvafenMoneyAccountMappingRow>();
    }

    /// <summary>
    /// Links one source organization key to a local organization for a date range; EffectiveTo is
    /// nullable, so a row may have no end date.
    /// </summary>
    public sealed class NorvafenOrganizationMappingRow
    {
        public long MappingId { get; set; }
        public long ConnectionId { get; set; }
        public string SourceOrganizationKey { get; set; }
        public long OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
        public bool IsActive { get; set; }
    }

    public sealed class NorvafenCounterpartyMappingRow
    {
        public long MappingId { get; set; }
        public long ConnectionId { get; set; }
        public string SourceEntityType { get; set; }
        public string SourceEntityId { get; set; }
        public long CounterpartyId { get; set; }
        public string CounterpartyName { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Maps a source entity to an analytic dimension type code and value uid rather than to an
    /// account id; this is the same pair that document payments and components carry.
    /// </summary>
    public sealed class NorvafenMoneyAccountMappingRow
    {
        public long MappingId { get; set; }
        public long ConnectionId { get; set; }
        public string SourceEntityType { get; set; }
        public string SourceEntityId { get; set; }
        public string DimensionTypeCode { get; set; }
        public string DimensionValueStableUid { get; set; }
        public string DimensionValueName { get; set; }
        public bool IsActive { get; set; }
    }
}
