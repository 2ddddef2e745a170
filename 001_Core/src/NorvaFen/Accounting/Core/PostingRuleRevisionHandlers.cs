/*
 * Resolves and verifies posting rules. An approved revision names a handler key and carries its
 * configuration JSON together with a SHA-256 of that JSON. The registry maps each handler key to
 * exactly one IPostingRuleHandler. The policy recomputes the hash, so a revision whose stored
 * configuration no longer matches its recorded hash is refused before any handler is looked up.
 * AccountingPostResult is the summary returned once a posting completes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Core
{
    public sealed class ApprovedPostingRuleRevision
    {
        public long Id { get; set; }
        public long PostingRuleId { get; set; }
        public int RevisionNo { get; set; }
        public string HandlerKey { get; set; }
        public string ConfigurationJson { get; set; }
        public string ConfigurationSha256 { get; set; }
    }

    public sealed class PostingRuleHandlerRegistry : IPostingRuleHandlerRegistry
    {
        /// <summary>
        /// Keys are compared ordinally, so "InvoiceV1" and "invoicev1" are two separate handlers.
        /// </summary>
        private readonly Dictionary<string, IPostingRuleHandler> _handlers = new Dictionary<string, IPostingRuleHandler>(StringComparer.Ordinal);

        /// <summary>
        /// Fails the whole construction on the first bad handler: a null handler, a null or
        /// whitespace key, or a key already registered. A partly filled registry is therefore never
        /// produced.
        /// </summary>
        public PostingRuleHandlerRegistry(IEnumerable<IPostingRuleHandler> handlers)
        {
            if (handlers == null) throw new ArgumentNullException("handlers");
            foreach (var handler in handlers)
            {
                if (handler == null || string.IsNullOrWhiteSpace(handler.HandlerKey)) throw new InvalidOperationException("Posting handler is invalid.");
                if (_handlers.ContainsKey(handler.HandlerKey)) throw new InvalidOperationException("Duplicate posting handler key: " + handler.HandlerKey + ".");
                _handlers.Add(handler.HandlerKey, handler);
            }
        }

        /// <summary>
        /// A null key is looked up as the empty string. The constructor rejects blank keys, so a
        /// null or empty key can never be found and always throws. The message shows "&lt;null&gt;"
        /// in that case.
        /// </summary>
        public IPostingRuleHandler Resolve(string handlerKey)
        {
            IPostingRuleHandler result;
            if (!_handlers.TryGetValue(handlerKey ?? string.Empty, out result))
                throw new InvalidOperationException("Posting handler is not registered: " + (handlerKey ?? "<null>") + ".");
            return result;
        }
    }

    public sealed class AccountingPostResult
    {
        public long AccountingDocumentId { get; set; }
        public long JournalEntryId { get; set; }
        public long PostingRuleRevisionId { get; set; }
        public long DebitMinor { get; set; }
        public long CreditMinor { get; set; }
        public string InventoryProjectionSha256 { get; set; }
        public int InventoryMovementCount { get; set; }
        public string FixedAssetProjectionSha256 { get; set; }
        public int FixedAssetMovementCount { get; set; }
        public string Message { get; set; }
    }

    public static class PostingRuleRevisionPolicy
    {
        /// <summary>
        /// Hashes the UTF-8 bytes of the JSON and returns 64 lowercase hex characters. Null is
        /// hashed the same as the empty string. Both the input bytes and the hash bytes are zeroed
        /// in finally blocks after use.
        /// </summary>
        public static string ComputeConfigurationSha256(string configurationJson)
        {
            var bytes = Encoding.UTF8.GetBytes(configurationJson ?? string.Empty);
            try
            {
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(bytes);
                    try
                    {
                        var builder = new StringBuilder(hash.Length * 2);
                        foreach (var item in hash) builder.Append(item.ToString("x2"));
                        return builder.ToString();
                    }
                    finally { Array.Clear(hash, 0, hash.Length); }
                }
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// The revision must be non-null, have a positive Id and a non-blank HandlerKey. Its stored
        /// hash must then equal the recomputed one. The comparison ignores case, so a stored
        /// uppercase hex hash also passes.
        /// </summary>
        public static void DemandIntegrity(ApprovedPostingRuleRevision value)
        {
            if (value == null || value.Id <= 0 || string.IsNullOrWhiteSpace(value.HandlerKey)) throw new InvalidOperationException("Approved PostingRuleRevision is incomplete.");
            if (!string.Equals(ComputeConfigurationSha256(value.ConfigurationJson), value.ConfigurationSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("PostingRuleRevision configuration SHA-256 mismatch.");
        }
    }
}
