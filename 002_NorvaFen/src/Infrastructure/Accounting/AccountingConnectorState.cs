/*
 * Two mutable data holders with no behaviour: one carries a connector snapshot of flags, identity,
 * outbox counters and client activity, the other sets previous identity values beside current
 * ones.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Infrastructure.Accounting
{
    internal sealed class AccountingConnectorState
    {
        public bool Enabled { get; set; }
        public bool Configured { get; set; }
        public bool LocalHealthPassed { get; set; }
        public bool TokenRotated { get; set; }
        public bool AutostartConfigured { get; set; }
        public bool InternetRelayEnabled { get; set; }
        public string? Mode { get; set; }
        public string? EndpointUrl { get; set; }
        public string? GatewayInstanceId { get; set; }
        /// <summary>
        /// Guid is a value type, so an unset installation id reads as Guid.Empty, not null.
        /// </summary>
        public Guid SourceInstallationId { get; set; }
        public string? StoreGlobalId { get; set; }
        public string? StoreName { get; set; }
        public string? SchemaVersion { get; set; }
        /// <summary>
        /// Outbox count and highest id are longs.
        /// </summary>
        public long OutboxEventCount { get; set; }
        public long OutboxMaxId { get; set; }
        /// <summary>
        /// The timestamp is held as text, not a DateTime, so its format is whatever the setter
        /// supplies.
        /// </summary>
        public string? LastSuccessfulRequestAtUtc { get; set; }
        public string? LastError { get; set; }
        public string? Message { get; set; }
        public IReadOnlyList<AccountingConnectorClientActivity> ConnectedClients { get; set; }
    }

    internal sealed class AccountingConnectorRebindPreview
    {
        public string? PreviousGatewayInstanceId { get; set; }
        public Guid PreviousSourceInstallationId { get; set; }
        public string? PreviousStoreGlobalId { get; set; }
        public Guid CurrentSourceInstallationId { get; set; }
        public string? CurrentStoreGlobalId { get; set; }
        public string? CurrentStoreName { get; set; }
        /// <summary>
        /// A plain settable flag: nothing in this class derives it from the previous and current
        /// values above.
        /// </summary>
        public bool IdentityChanged { get; set; }
    }
}
