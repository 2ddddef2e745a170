/*
 * Keeps four shared quick-product tiles as lines of the form SlotN=productId in a text file. Load
 * reads the file leniently, and Save writes a normalized copy that Load reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace NorvaFen.Infrastructure;

/// <summary>
/// Shared product tiles for POS and purchasing, stored by product ID in the
/// common data directory.
/// </summary>
public sealed class QuickProductsSettingsService
{
    /// <summary>
    /// This value sets both the array length and the accepted slot numbers, 1 to 4.
    /// </summary>
    public const int SlotCount = 4;

    /// <summary>
    /// Returns all nulls when the file is missing. Malformed lines, out-of-range slots,
    /// non-positive ids and later repeats of an id are skipped, so in "Slot1=7" then "Slot3=7" only
    /// Slot1 is kept. On an exception, whatever was parsed so far is returned.
    /// </summary>
    public long?[] Load()
    {
        var result = new long?[SlotCount];
        var path = AppPaths.QuickProductsSettingsPath;
        if (!File.Exists(path)) return result;
        try
        {
            var seen = new HashSet<long>();
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = (raw ?? string.Empty).Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var separator = line.IndexOf('=');
                // A separator at index 0 or no separator at all skips the line, so a key is never
                // empty.
                if (separator <= 0) continue;
                var key = line.Substring(0, separator).Trim();
                // Keys are matched case-insensitively. NumberStyles.None rejects signs and spaces,
                // so "Slot+2" and "Slot 2" are ignored.
                if (!key.StartsWith("Slot", StringComparison.OrdinalIgnoreCase) ||
                    !int.TryParse(key.Substring(4), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var slot) ||
                    slot is < 1 or > SlotCount) continue;
                var valueText = line.Substring(separator + 1).Trim();
                if (valueText.Length > 0 &&
                    long.TryParse(valueText, NumberStyles.None, CultureInfo.InvariantCulture, out var productId) &&
                    productId > 0 && seen.Add(productId))
                    result[slot - 1] = productId;
            }
        }
        catch (Exception exception)
        {
            // The POS must remain usable when an operator-edited file is broken.
            DiagnosticsService.WriteOperationalLog("quick-products-settings-load", exception);
        }
        return result;
    }

    /// <summary>
    /// Short input is padded with nulls and entries past four are ignored. Non-positive values and
    /// repeated ids are dropped, so [5, 5, null, -1, 7] saves as 5 followed by three empty slots.
    /// </summary>
    public void Save(IReadOnlyList<long?> productIds)
    {
        if (productIds == null) throw new ArgumentNullException(nameof(productIds));
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var normalized = new long?[SlotCount];
        var seen = new HashSet<long>();
        for (var index = 0; index < SlotCount; index++)
        {
            var value = index < productIds.Count ? productIds[index] : null;
            if (value is > 0 && seen.Add(value.Value)) normalized[index] = value;
        }
        var path = AppPaths.QuickProductsSettingsPath;
        var temporaryPath = path + ".tmp";
        var lines = new[] { "# NorvaFen shared quick products" }
            .Concat(Enumerable.Range(0, SlotCount)
                .Select(index => "Slot" + (index + 1).ToString(CultureInfo.InvariantCulture) + "=" +
                    (normalized[index]?.ToString(CultureInfo.InvariantCulture) ?? string.Empty)))
            .ToArray();
        // The lines are written to a .tmp sibling without a BOM and then moved over the target, so
        // the target is never rewritten in place.
        File.WriteAllLines(temporaryPath, lines, new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temporaryPath, path, null);
        else File.Move(temporaryPath, path);
    }
}
