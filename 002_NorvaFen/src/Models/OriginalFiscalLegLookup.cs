/*
 * Plain data holder for the routing identity read from one original leg item: profile, legal
 * entity, provider type and config key, fiscal number, and whether the profile was enabled and the
 * entity active.
 */
namespace NorvaFen.Models
{
    /// <summary>
    /// Historical routing identity read from one original committed PRRO leg.
    /// </summary>
    public sealed class OriginalFiscalLegLookup
    {
        public long OriginalSaleLegId { get; set; }

        public long OriginalSaleLegItemId { get; set; }

        public long FiscalProfileId { get; set; }

        public string? FiscalProfileName { get; set; }

        public long LegalEntityId { get; set; }

        public string? LegalEntityName { get; set; }

        public string ProviderType { get; set; } = null!;

        public string? ProviderConfigKey { get; set; }

        public string? FiscalNumber { get; set; }

        public bool ProfileIsEnabled { get; set; }

        public bool LegalEntityIsActive { get; set; }
    }
}
