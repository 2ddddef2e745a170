using System;

namespace NorvaFen.Models
{
    public sealed class PrroNativeExecutionSettings
    {
        public long StoreId { get; set; }

        public bool SimulatorEnabled { get; set; }

        /// <summary>
        /// Observe - a native-required receipt may commit after an unknown preflight and will be reviewed.
        /// Block - operator-selected fiscal cash/mixed checkout fails closed before the core transaction.
        /// </summary>
        public string CashierPreflightMode { get; set; } = "Observe";

        /// <summary>
        /// Defaults to 90 seconds.
        /// </summary>
        public int LeaseSeconds { get; set; } = 90;

        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Only the exact ordinal "Block" blocks; any other value, including "block", behaves like
        /// Observe.
        /// </summary>
        public bool BlocksCashier => string.Equals(
            CashierPreflightMode,
            "Block",
            StringComparison.Ordinal);
    }
}
