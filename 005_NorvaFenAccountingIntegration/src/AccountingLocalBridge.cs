/*
 * Defines the file-based bridge through which accounting events arrive and acknowledgements leave.
 * AccountingLocalBridgePaths resolves a root folder and four subfolders under it.
 * AccountingLocalBridgeCodec turns event text into an AccountingLocalBridgeEnvelope and builds
 * acknowledgement text. Event text is a header line followed by key=value lines. Free-text fields
 * are Base64 UTF-8 under keys ending in 64, and the payload carries a SHA-256 that parsing checks
 * against the decoded bytes. Every parse failure leaves ParseEvent as
 * AccountingBridgeFormatException. That type derives from InvalidOperationException, so handlers
 * for the base type also catch it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace NorvaFen.Accounting.Integration
{
    public sealed class AccountingBridgeFormatException : InvalidOperationException
    {
        public AccountingBridgeFormatException(string message) : base(message) { }
        public AccountingBridgeFormatException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class AccountingLocalBridgeEnvelope
    {
        public Guid EventId { get; set; }
        public string EventType { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string SourceEntityType { get; set; }
        public string SourceEntityId { get; set; }
        public int SourceEntityVersion { get; set; }
        public DateTime DocumentLocalTime { get; set; }
        public DateTime OccurredAtUtc { get; set; }
        public string OrganizationExternalKey { get; set; }
        public string PayloadJson { get; set; }
        public string PayloadSha256 { get; set; }
    }

    public static class AccountingLocalBridgePaths
    {
        /// <summary>
        /// Recomputed on every access, so the environment variable is reread each time a folder
        /// path is built.
        /// </summary>
        public static string Root
        {
            get
            {
                string raw = Environment.GetEnvironmentVariable("NORVAFEN_ACCOUNTING_BRIDGE_ROOT");
                // A set variable is trimmed and made absolute against the current directory. An
                // empty or whitespace value falls back to a folder under the user profile.
                string root = string.IsNullOrWhiteSpace(raw)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "NorvaFen_Accounting_Bridge")
                    : Path.GetFullPath(raw.Trim());
                // A path starting with two backslashes is a UNC share and is rejected. Mapped
                // drive letters do not match this check.
                if (root.StartsWith("\\\\", StringComparison.Ordinal))
                    throw new InvalidOperationException("Accounting bridge v1 requires a local filesystem path; UNC/network shares are not supported.");
                return root;
            }
        }

        public static string Outgoing { get { return Path.Combine(Root, "Outgoing"); } }
        public static string Acks { get { return Path.Combine(Root, "Acks"); } }
        public static string ProcessedEvents { get { return Path.Combine(Root, "ProcessedEvents"); } }
        public static string Quarantine { get { return Path.Combine(Root, "Quarantine"); } }

        /// <summary>
        /// Creates all four folders. Directory.CreateDirectory does nothing for a folder that
        /// already exists, so repeated calls are harmless.
        /// </summary>
        public static void Ensure()
        {
            Directory.CreateDirectory(Outgoing);
            Directory.CreateDirectory(Acks);
            Directory.CreateDirectory(ProcessedEvents);
            Directory.CreateDirectory(Quarantine);
        }
    }

    public static class AccountingLocalBridgeCodec
    {
        const string EventHeader = "NORVAFEN-ACCOUNTING-BRIDGE|1";
        const string AckHeader = "NORVAFEN-ACCOUNTING-BRIDGE-ACK|1";

        public static AccountingLocalBridgeEnvelope ParseEvent(string text)
        {
            try
            {
                string[] lines = Split(text);
                // Blank lines are dropped before counting, so eleven means the header plus ten
                // non-empty lines. Fields are looked up by key, so their order after the header is
                // free.
                if (lines.Length < 11 || lines[0] != EventHeader)
                    throw new AccountingBridgeFormatException("Invalid Accounting bridge event header.");
                byte[] payloadBytes = Convert.FromBase64String(Value(lines, "PayloadBase64"));
                try
                {
                    // The decoder is set to throw on invalid UTF-8 rather than substitute
                    // characters. Invalid bytes therefore surface as a wrapped format error.
                    string payload = new UTF8Encoding(false, true).GetString(payloadBytes);
                    // The declared hash is trimmed and case-folded, so uppercase hex or trailing
                    // spaces still match. The envelope stores the recomputed hash.
                    string declaredHash = Value(lines, "PayloadSha256").Trim().ToLowerInvariant();
                    string actualHash = IntegrationEventHashPolicy.ComputePayloadSha256(payload);
                    if (!string.Equals(declaredHash, actualHash, StringComparison.OrdinalIgnoreCase))
                        throw new AccountingBridgeFormatException("Accounting bridge payload SHA-256 mismatch.");
                    // The exact millisecond pattern is required. For example, "10:00:00" without
                    // ".fff" fails, and the parsed time keeps Unspecified kind.
                    var localTime = DateTime.SpecifyKind(
                        DateTime.ParseExact(Value(lines, "DocumentLocalTime"), "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
                        DateTimeKind.Unspecified);
                    string orgKey = Decode64(Value(lines, "OrganizationExternalKey64"));
                    // An organization key that is empty after decoding, including an empty Base64
                    // field, rejects the event.
                    if (string.IsNullOrWhiteSpace(orgKey))
                        throw new AccountingBridgeFormatException("Delivered Accounting bridge event has no OrganizationExternalKey.");
                    return new AccountingLocalBridgeEnvelope
                    {
                        EventId = Guid.Parse(Value(lines, "EventId")),
                        EventType = Decode64(Value(lines, "EventType64")),
                        SourceInstallationId = Guid.Parse(Value(lines, "SourceInstallationId")),
                        SourceEntityType = Decode64(Value(lines, "SourceEntityType64")),
                        SourceEntityId = Decode64(Value(lines, "SourceEntityId64")),
                        SourceEntityVersion = int.Parse(Value(lines, "SourceEntityVersion"), CultureInfo.InvariantCulture),
                        DocumentLocalTime = localTime,
                        OccurredAtUtc = DateTime.Parse(Value(lines, "OccurredAtUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                        OrganizationExternalKey = orgKey,
                        PayloadJson = payload,
                        PayloadSha256 = actualHash
                    };
                }
                finally { Array.Clear(payloadBytes, 0, payloadBytes.Length); }
            }
            catch (AccountingBridgeFormatException) { throw; }
            catch (Exception ex)
            {
                throw new AccountingBridgeFormatException("Accounting bridge event format is invalid.", ex);
            }
        }

        public static string SerializeAck(Guid eventId, string payloadSha256, DateTime receivedAtUtc)
        {
            // The hash must be exactly 64 characters after trimming. Its characters are not
            // checked for hex.
            if (eventId == Guid.Empty || string.IsNullOrWhiteSpace(payloadSha256) || payloadSha256.Trim().Length != 64)
                throw new InvalidOperationException("Accounting bridge ACK identity is incomplete.");
            var sb = new StringBuilder();
            sb.Append(AckHeader).Append('\n');
            // The "D" format gives hyphenated groups without braces, written in uppercase. The
            // hash line is always lowercase.
            sb.Append("EventId=").Append(eventId.ToString("D").ToUpperInvariant()).Append('\n');
            sb.Append("PayloadSha256=").Append(payloadSha256.Trim().ToLowerInvariant()).Append('\n');
            sb.Append("ReceivedAtUtc=").Append(receivedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        static string[] Split(string text)
        {
            // CRLF is replaced before lone CR, so a CRLF becomes one newline rather than two.
            return (text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns the text after the first line that starts with key and '=', compared ordinally.
        /// A later duplicate key is ignored.
        /// </summary>
        static string Value(string[] lines, string key)
        {
            string prefix = key + "=";
            foreach (string line in lines)
                if (line.StartsWith(prefix, StringComparison.Ordinal))
                    return line.Substring(prefix.Length);
            throw new AccountingBridgeFormatException("Accounting bridge field missing: " + key + ".");
        }

        static string Decode64(string value)
        {
            // A null value is treated as empty and decodes to an empty string.
            byte[] bytes = Convert.FromBase64String(value ?? string.Empty);
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }
    }
}
