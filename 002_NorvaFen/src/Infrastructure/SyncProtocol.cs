/*
 * Turns a local entity change (entity type, global id, operation, revision) into normalized sync
 * values: a past-tense operation name, an event type, an authority category, a dedupe key and a
 * JSON payload serialized with JavaScriptSerializer. NormalizeOperation is the single gate for
 * operations, so an unsupported operation makes EventType, BuildDedupeKey and BuildPayloadJson
 * throw. Sha256Hex returns the lowercase hex SHA-256 of a string's UTF-8 bytes. The Safe variants
 * catch any exception and return a fallback value instead.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Versioned canonical contract for store-to-cloud change records.
    ///
    /// The payload intentionally contains identity and recompute hints, not
    /// final monetary or stock values.
    /// </summary>
    public static class SyncProtocol
    {
        /// <summary>
        /// Written into every payload, and compared with the identity snapshot's protocol version
        /// by the diagnostics cloud check.
        /// </summary>
        public const int ProtocolVersion = 1;
        public const string ContractName = "norvafen.entity-change";

        /// <summary>
        /// Input is trimmed and matched case-insensitively in present or past tense. For example "
        /// update " becomes "Updated". Null becomes empty, which matches nothing and throws.
        /// </summary>
        public static string NormalizeOperation(string operation)
        {
            string op = (operation ?? string.Empty).Trim();
            if (op.Equals("Create", StringComparison.OrdinalIgnoreCase) ||
                op.Equals("Created", StringComparison.OrdinalIgnoreCase))
                return "Created";
            if (op.Equals("Update", StringComparison.OrdinalIgnoreCase) ||
                op.Equals("Updated", StringComparison.OrdinalIgnoreCase))
                return "Updated";
            if (op.Equals("Delete", StringComparison.OrdinalIgnoreCase) ||
                op.Equals("Deleted", StringComparison.OrdinalIgnoreCase))
                return "Deleted";
            throw new ArgumentException("Unsupported sync operation: " + op, "operation");
        }

        /// <summary>
        /// Entity type is trimmed but keeps its case. For example ("Sale", "create") gives
        /// "SaleCreated".
        /// </summary>
        public static string EventType(string entityType, string operation)
        {
            string type = (entityType ?? string.Empty).Trim();
            if (type.Length == 0)
                throw new ArgumentException("Entity type is required.", "entityType");
            return type + NormalizeOperation(operation);
        }

        /// <summary>
        /// Matching is exact and case-sensitive after trimming, so "sale" falls through to
        /// "Unknown". Unrecognised types never throw.
        /// </summary>
        public static string AuthorityPolicy(string entityType)
        {
            switch ((entityType ?? string.Empty).Trim())
            {
                case "Company":
                case "Store":
                case "Warehouse":
                case "CashRegister":
                case "User":
                    return "EnrollmentControlled";
                case "Product":
                case "ProductCategory":
                case "Supplier":
                case "Customer":
                    return "SharedMaster";
                case "CashShift":
                case "Inventory":
                case "CashMovement":
                case "Sale":
                case "PurchaseSession":
                case "SupplierPayment":
                case "DebtTransaction":
                case "Purchase":
                case "WriteOff":
                case "SaleReturn":
                case "StockMovement":
                    return "StoreTransactional";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Example: (" Sale ", "ABC-1", "delete", 7) gives "Sale:abc-1:Deleted:7". Only the global
        /// id is lowercased, so ids that differ only in letter case produce the same key, while
        /// entity types that differ in case do not.
        /// </summary>
        public static string BuildDedupeKey(string entityType, string entityGlobalId, string operation, long revision)
        {
            return (entityType ?? string.Empty).Trim() + ":" +
                   (entityGlobalId ?? string.Empty).Trim().ToLowerInvariant() + ":" +
                   NormalizeOperation(operation) + ":" +
                   revision.ToString();
        }

        public static string BuildPayloadJson(
            string entityType,
            string entityGlobalId,
            string operation,
            long revision,
            string storeGlobalId,
            string deviceId)
        {
            // Normalizes first so an invalid operation throws before anything is built. EventType
            // normalizes again, which is harmless because past-tense names map to themselves.
            string normalized = NormalizeOperation(operation);
            var payload = new Dictionary<string, object>(StringComparer.Ordinal);
            payload["contract"] = ContractName;
            payload["version"] = ProtocolVersion;
            payload["eventType"] = EventType(entityType, normalized);
            payload["entityType"] = (entityType ?? string.Empty).Trim();
            payload["entityGlobalId"] = (entityGlobalId ?? string.Empty).Trim();
            payload["operation"] = normalized;
            payload["revision"] = revision;
            // A blank or whitespace store id is serialized as JSON null rather than as an empty
            // string; the device id below works the same way.
            payload["storeGlobalId"] = string.IsNullOrWhiteSpace(storeGlobalId)
                ? (object)null
                : storeGlobalId.Trim();
            payload["deviceId"] = string.IsNullOrWhiteSpace(deviceId)
                ? (object)null
                : deviceId.Trim();
            // Receives the untrimmed entity type, which is acceptable because AuthorityPolicy
            // trims its own input.
            payload["authority"] = AuthorityPolicy(entityType);
            payload["snapshotMode"] = "DeferredAggregate";

            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(payload);
        }

        /// <summary>
        /// Any failure in BuildPayloadJson, such as an unsupported operation or an empty entity
        /// type, yields a minimal JSON object holding only contract, version and snapshotMode, with
        /// no entity or identity fields.
        /// </summary>
        public static string SafeBuildPayloadJson(
            string entityType,
            string entityGlobalId,
            string operation,
            long revision,
            string storeGlobalId,
            string deviceId)
        {
            try
            {
                return BuildPayloadJson(
                    entityType,
                    entityGlobalId,
                    operation,
                    revision,
                    storeGlobalId,
                    deviceId);
            }
            catch
            {
                return "{\"contract\":\"" + ContractName +
                       "\",\"version\":" + ProtocolVersion.ToString() +
                       ",\"snapshotMode\":\"DeferredAggregate\"}";
            }
        }

        /// <summary>
        /// Null is hashed as an empty string. The 32-byte digest becomes 64 lowercase hex
        /// characters through the "x2" format.
        /// </summary>
        public static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                byte[] input = Encoding.UTF8.GetBytes(text ?? string.Empty);
                byte[] hash = sha.ComputeHash(input);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string SafeSha256Hex(string text)
        {
            // Returns an empty string when hashing throws, so callers get a string rather than an
            // exception.
            try { return Sha256Hex(text); }
            catch { return string.Empty; }
        }
    }
}
