using System;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// The integration manifest the local NorvaFen connector writes beside its Gateway
    /// configuration. It names the loopback endpoint and the protected token file, never the token.
    /// </summary>
    public sealed class NorvafenSamePcIntegrationManifest
    {
        public int ManifestVersion { get; set; }
        public string Product { get; set; }
        public string ProtocolVersion { get; set; }
        public string GatewayInstanceId { get; set; }
        public string Mode { get; set; }
        public string EndpointUrl { get; set; }
        public string DatabasePath { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public string StoreName { get; set; }
        public string SchemaVersion { get; set; }
        public string ProtectedTokenPath { get; set; }
        public bool Enabled { get; set; }
        public string UpdatedAtUtc { get; set; }
    }

    /// <summary>A same-PC source that passed the manifest, token and live probe checks.</summary>
    public sealed class NorvafenSamePcDiscoveryResult
    {
        public string ManifestPath { get; set; }
        public string EndpointUrl { get; set; }
        public string GatewayInstanceId { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public string CompanyName { get; set; }
        public string StoreName { get; set; }
        public string SchemaVersion { get; set; }
        public int TableCount { get; set; }
        public long OutboxEventCount { get; set; }
        public long OutboxMaxId { get; set; }
        public string ApiToken { get; set; }
    }
}
