/*
 * Settings for KEP signing profiles, held in a document whose SchemaVersion defaults to 1. Each
 * profile starts disabled, with empty strings rather than nulls and the "Unconfigured" adapter
 * type.
 */
using System.Collections.Generic;

namespace NorvaFen.Models
{
    /// <summary>
    /// Versioned KEP document. Private-key material is not represented in this model.
    /// </summary>
    public sealed class PrroKepProfilesDocument
    {
        public int SchemaVersion { get; set; } = 1;
        public List<PrroKepProfileSettings> Profiles { get; set; } = new List<PrroKepProfileSettings>();
    }

    public sealed class PrroKepProfileSettings
    {
        public string Key { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string AdapterType { get; set; } = "Unconfigured";
        public string PublicKeyId { get; set; } = string.Empty;
        public string CertificateSerial { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a profile built without setting it asks for an online timestamp.
        /// </summary>
        public bool RequireTimeStampOnline { get; set; } = true;
    }
}
