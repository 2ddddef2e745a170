/*
 * Holds one on/off switch per module and maps text keys to them, so callers can read or set a
 * module by key. IsEnabled and SetEnabled treat a key the same way: they trim it and lowercase it
 * with the invariant culture. Both know the same nine keys.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class ModuleSettings
    {
        public bool PurchaseOrders { get; set; }
        public bool AutoReplenishment { get; set; }
        public bool MultiLocationTransfers { get; set; }
        public bool PromotionsLoyalty { get; set; }
        public bool LabelsPrinting { get; set; }
        public bool BatchExpiry { get; set; }
        public bool AdvancedAnalytics { get; set; }
        public bool DirectorNetwork { get; set; }
        public bool NativePrro { get; set; }

        public bool IsEnabled(string key)
        {
            // A null key becomes empty text, so " Native-PRRO " maps to native-prro and returns
            // NativePrro. An unknown, empty or null key returns false instead of failing.
            switch ((key ?? "").Trim().ToLowerInvariant())
            {
                case "purchase-orders": return PurchaseOrders;
                case "auto-replenishment": return AutoReplenishment;
                case "multi-location-transfers": return MultiLocationTransfers;
                case "promotions-loyalty": return PromotionsLoyalty;
                case "labels-printing": return LabelsPrinting;
                case "batch-expiry": return BatchExpiry;
                case "advanced-analytics": return AdvancedAnalytics;
                case "director-network": return DirectorNetwork;
                case "native-prro": return NativePrro;
                default: return false;
            }
        }

        public void SetEnabled(string key, bool enabled)
        {
            switch ((key ?? "").Trim().ToLowerInvariant())
            {
                case "purchase-orders": PurchaseOrders = enabled; break;
                case "auto-replenishment": AutoReplenishment = enabled; break;
                case "multi-location-transfers": MultiLocationTransfers = enabled; break;
                case "promotions-loyalty": PromotionsLoyalty = enabled; break;
                case "labels-printing": LabelsPrinting = enabled; break;
                case "batch-expiry": BatchExpiry = enabled; break;
                case "advanced-analytics": AdvancedAnalytics = enabled; break;
                case "director-network": DirectorNetwork = enabled; break;
                case "native-prro": NativePrro = enabled; break;
                // Unlike IsEnabled, this method throws on an unknown key instead of ignoring it,
                // so a new module needs a property and a case in both switches.
                default: throw new ArgumentException("Unknown module: " + key, nameof(key));
            }
        }
    }
}
