/*
 * Decides whether a user may perform a keyed action. Has first refuses any business-write key
 * while the entitlement check denies writes, then lets super admins and the "Admin" role through,
 * and otherwise looks up the user's own permission set. Demand does the same checks but throws
 * instead of returning false. For blocked business writes, Demand lets the entitlement service's
 * own exception reach the caller where one is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Security
{
    /// <summary>The permission keys the shop's screens and repositories check.</summary>
    public static class PermissionKeys
    {
        /// <summary>
        /// The full list of permission keys; AllKeys and GuestPermissions are both built from it.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            "sales.create", "sales.negative_stock_configure", "cash.shift", "cash.movement",
            "products.view", "products.edit", "products.excel_export", "products.excel_import", "categories.manage",
            "purchases.view", "purchases.edit", "purchases.post", "suppliers.manage",
            "inventory.view", "inventory.count", "customers.view", "customers.edit",
            "reports.view", "reports.export", "backups.view", "backups.manage",
            "data.transfer_export", "data.transfer_restore", "migration.clientshop", "migration.log",
            "prro.view", "prro.manage", "eexcise.view", "eexcise.manage", "checkbox.log", "security.log"
        };

        /// <summary>New business actions: refused while the trial or licence denies writes.</summary>
        internal static readonly ISet<string> BusinessWrite = new HashSet<string>(StringComparer.Ordinal)
        {
            "sales.create", "sales.negative_stock_configure", "cash.movement", "products.edit", "products.excel_import",
            "categories.manage", "purchases.edit", "purchases.post", "suppliers.manage", "inventory.count",
            "customers.edit", "migration.clientshop", "eexcise.manage"
        };

        /// <summary>
        /// Returns a new ordinal set on each call, so callers may change it freely.
        /// </summary>
        public static HashSet<string> AllKeys() => new HashSet<string>(All, StringComparer.Ordinal);

        /// <summary>
        /// Keeps only the keys ending in ".view". In the list above these are the eight view keys,
        /// from products.view to eexcise.view.
        /// </summary>
        public static HashSet<string> GuestPermissions() => new HashSet<string>(All.Where(x => x.EndsWith(".view", StringComparison.Ordinal)), StringComparer.Ordinal);
    }

    public static class PermissionService
    {
        public static bool Has(User user, string key)
        {
            if (user == null || string.IsNullOrWhiteSpace(key)) return false;
            // Checked before the admin test, so a super admin is also refused business writes
            // while they are blocked.
            if (PermissionKeys.BusinessWrite.Contains(key) && !CanBusinessWrite()) return false;
            // Ordinal comparison, so the role code must be exactly "Admin"; "admin" falls through
            // to the permission set.
            if (user.IsSuperAdmin || string.Equals(user.RoleCode, "Admin", StringComparison.Ordinal)) return true;
            return user.Permissions != null && user.Permissions.Contains(key);
        }

        /// <summary>
        /// Returns false for a null array or an empty one.
        /// </summary>
        public static bool HasAny(User user, params string[] keys) => keys != null && keys.Any(key => Has(user, key));

        /// <summary>As the SQL guard does, a failing entitlement check counts as no write access.</summary>
        private static bool CanBusinessWrite()
        {
            // Any exception from the entitlement check is treated as "no write access".
            try { return DesktopEntitlement.CanBusinessWrite(); }
            catch (Exception) { return false; }
        }

        public static void Demand(User user, string key, string action)
        {
            if (PermissionKeys.BusinessWrite.Contains(key) && !CanBusinessWrite())
            {
                // Lets DemandBusinessWrite throw its own message. Its InvalidOperationException
                // passes through unchanged, and any other exception is wrapped with a localized
                // explanation.
                try { DesktopEntitlement.DemandBusinessWrite(); }
                catch (InvalidOperationException) { throw; }
                catch (Exception exception) { throw new InvalidOperationException(LocalizationService.T("Не вдалося перевірити пробний доступ або ліцензію."), exception); }
                // Reached only when DemandBusinessWrite returns without throwing even though
                // CanBusinessWrite said no.
                throw new InvalidOperationException(LocalizationService.T("Нові бізнес-операції недоступні."));
            }
            // Falls back to the key itself in the message when no action text is given.
            if (!Has(user, key))
                throw new UnauthorizedAccessException(LocalizationService.T("Недостатньо прав") + ": " + (action ?? key));
        }
    }
}
