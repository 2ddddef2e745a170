/*
 * Keeps a local audit of authenticated connector requests in a small JSON file.
 * RecordAuthenticated builds a key from the client-id header and the remote address, then loads
 * the document, creates or updates one row for that pair, keeps the 32 most recently seen rows and
 * saves the result through a temporary file. Load returns the stored rows, newest first. Both
 * public methods hold the same static lock, so reads and read-modify-write cycles in this process
 * do not interleave. An unreadable file loads as an empty document, and recording errors are
 * written to diagnostics instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace NorvaFen.Infrastructure.Accounting;

internal sealed class AccountingConnectorClientActivity
{
    public string ClientId { get; set; }
    public string? DisplayName { get; set; }
    public string RemoteAddress { get; set; }
    public string FirstSeenAtUtc { get; set; }
    public string LastSeenAtUtc { get; set; }
    public long RequestCount { get; set; }
    /// <summary>
    /// Parses the stored round-trip timestamp, converts it to local time and formats it as
    /// day.month.year with seconds. A null or unparseable value shows a dash instead.
    /// </summary>
    public string LastSeenLocalText => DateTimeOffset.TryParse(
        LastSeenAtUtc,
        CultureInfo.InvariantCulture,
        DateTimeStyles.RoundtripKind,
        out var value)
            ? value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture)
            : "—";
}

internal sealed class AccountingConnectorClientActivityDocument
{
    /// <summary>
    /// LoadDocument discards any document whose Version is not 1 and starts again from an empty
    /// one.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<AccountingConnectorClientActivity> Clients { get; set; } = new();
}

/// <summary>
/// Лише локальний аудит автентифікованих запитів. Заголовок-ідентифікатор не є секретом:
/// безпеку забезпечують LAN/VPN, mTLS і Bearer; тут ми лише показуємо, хто саме ходив.
/// </summary>
internal static class AccountingConnectorClientActivityStore
{
    public const string ClientIdHeader = "X-NorvaFen-Accounting-Client-Id";
    public const string ClientNameHeader = "X-NorvaFen-Accounting-Client-Name";
    public const string InternalHealthCheckHeader = "X-NorvaFen-Accounting-Internal-Health";

    /// <summary>
    /// The row cap is applied twice: while loading, in file order, and after each record, by
    /// recency.
    /// </summary>
    private const int MaximumClients = 32;
    /// <summary>
    /// 128 KiB is 131072 bytes; a larger or empty file is read as an empty document and is
    /// overwritten on the next successful record.
    /// </summary>
    private const long MaximumFileBytes = 128 * 1024;
    /// <summary>
    /// Guards the whole load-modify-save cycle so two requests in this process cannot both read the
    /// old file and lose one update.
    /// </summary>
    private static readonly object Sync = new();

    public static void RecordAuthenticated(HttpListenerRequest request)
    {
        if (request == null) return;
        // Локальна перевірка найвищого рівня адресує сервер через 127.0.0.1. Якщо вона пройшла
        // повний TLS+Bearer, це службовий запит інсталятора, а не точка планового клієнта.
        if (string.Equals(request.Headers[InternalHealthCheckHeader], "1", StringComparison.Ordinal)) return;
        try
        {
            // A missing or non-GUID header collapses to "LEGACY", so every such client at one
            // address shares a single row.
            var clientId = NormalizeClientId(request.Headers[ClientIdHeader]);
            // The name is capped at 96 characters and the address at 64, after control characters
            // are stripped.
            var displayName = Clean(request.Headers[ClientNameHeader], 96);
            var remoteAddress = Clean(
                request.RemoteEndPoint?.Address?.ToString(),
                64);
            // Fallback names are applied only when the header is blank after cleaning.
            if (string.IsNullOrWhiteSpace(displayName))
                displayName = clientId == "LEGACY" ? "Сумісний клієнт без назви" : "NorvaFen Бухгалтерія";
            if (string.IsNullOrWhiteSpace(remoteAddress)) remoteAddress = "—";

            lock (Sync)
            {
                var document = LoadDocument();
                // Rows are matched on both id and address, so one client reaching the server from
                // two addresses gets two separate rows.
                var row = document.Clients.FirstOrDefault(x =>
                    string.Equals(x.ClientId, clientId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.RemoteAddress, remoteAddress, StringComparison.OrdinalIgnoreCase));
                // The round-trip "o" format is what ParseUtc and LastSeenLocalText read back for
                // sorting and display.
                var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                if (row == null)
                {
                    row = new AccountingConnectorClientActivity
                    {
                        ClientId = clientId,
                        DisplayName = displayName,
                        RemoteAddress = remoteAddress,
                        FirstSeenAtUtc = now,
                        RequestCount = 0
                    };
                    document.Clients.Add(row);
                }
                // The display name is overwritten on every request, so the most recent header
                // wins.
                row.DisplayName = displayName;
                row.LastSeenAtUtc = now;
                // Saturates instead of overflowing. A wrapped negative count would fail IsValid
                // and drop the row on the next load.
                row.RequestCount = row.RequestCount == long.MaxValue ? long.MaxValue : row.RequestCount + 1;
                // Sorts by last-seen time, newest first, and keeps 32 rows. Because the current
                // row carries the current time, it normally stays and the stalest row is dropped.
                document.Clients = document.Clients
                    .OrderByDescending(x => ParseUtc(x.LastSeenAtUtc))
                    .Take(MaximumClients)
                    .ToList();
                SaveDocument(document);
            }
        }
        catch (Exception ex)
        {
            // Any failure while recording is logged here and not passed to the caller.
            AccountingConnectorDiagnostics.Write("client-audit-failed", details: ex);
        }
    }

    public static IReadOnlyList<AccountingConnectorClientActivity> Load()
    {
        lock (Sync)
        {
            // Returns a new sorted list, so callers never hold the document's own list.
            return LoadDocument().Clients
                .OrderByDescending(x => ParseUtc(x.LastSeenAtUtc))
                .ToList();
        }
    }

    private static AccountingConnectorClientActivityDocument LoadDocument()
    {
        try
        {
            var path = AppPaths.AccountingConnectorClientsPath;
            if (!File.Exists(path)) return new AccountingConnectorClientActivityDocument();
            var info = new FileInfo(path);
            // A zero-length file or one over MaximumFileBytes is treated like a missing file.
            if (info.Length <= 0 || info.Length > MaximumFileBytes) return new AccountingConnectorClientActivityDocument();
            var document = AccountingConnectorJson.Deserialize<AccountingConnectorClientActivityDocument>(
                File.ReadAllText(path, Encoding.UTF8));
            // A null result, another version or a null client list all fall back to an empty
            // document.
            if (document == null || document.Version != 1 || document.Clients == null)
                return new AccountingConnectorClientActivityDocument();
            // Invalid rows are dropped before the cap, so 32 valid rows can survive even when
            // broken rows come earlier in the file.
            document.Clients = document.Clients
                .Where(IsValid)
                .Take(MaximumClients)
                .ToList();
            return document;
        }
        catch
        {
            // Read, size and parse errors all yield an empty document, which the next save then
            // replaces.
            return new AccountingConnectorClientActivityDocument();
        }
    }

    private static void SaveDocument(AccountingConnectorClientActivityDocument document)
    {
        var path = AppPaths.AccountingConnectorClientsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A unique temporary name per save, so an interrupted write never leaves a half-written
        // main file.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(temporary, AccountingConnectorJson.Serialize(document), new UTF8Encoding(false));
        try
        {
            // File.Replace swaps the new content over an existing file without keeping a backup,
            // and Move handles the first save.
            if (File.Exists(path)) File.Replace(temporary, path, destinationBackupFileName: null);
            else File.Move(temporary, path);
        }
        finally
        {
            // Removes the temporary file if Replace or Move failed. Cleanup errors are ignored so
            // the original exception still surfaces.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }

    private static string NormalizeClientId(string? value)
    {
        // Guid.Empty is rejected. Accepted ids are rewritten in hyphenated upper-case form, so the
        // same GUID sent with braces, without hyphens or in lower case maps to one id.
        if (Guid.TryParse((value ?? string.Empty).Trim(), out var id) && id != Guid.Empty)
            return id.ToString("D").ToUpperInvariant();
        return "LEGACY";
    }

    private static bool IsValid(AccountingConnectorClientActivity row)
    {
        // A row needs an id, a last-seen value and a non-negative count. The address and the
        // first-seen value are not checked.
        return row != null &&
               !string.IsNullOrWhiteSpace(row.ClientId) &&
               !string.IsNullOrWhiteSpace(row.LastSeenAtUtc) &&
               row.RequestCount >= 0;
    }

    private static DateTime ParseUtc(string? value)
    {
        // Unparseable values become DateTime.MinValue, so such rows sort last and are the first
        // removed by the cap.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                   DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime()
            : DateTime.MinValue;
    }

    private static string Clean(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Strips control characters such as CR and LF before trimming, then truncates to
        // maximumLength.
        var cleaned = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return cleaned.Length <= maximumLength ? cleaned : cleaned.Substring(0, maximumLength);
    }
}
