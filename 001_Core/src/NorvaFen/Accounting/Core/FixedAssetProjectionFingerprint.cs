/*
 * Hashes a projection plan into a hex SHA-256 string. The input is a pipe-joined text of the
 * bearing flag, the target status, and each movement's asset, kind, date and both deltas. Memos
 * are left out, so plans that differ only in memo hash the same, and movement order changes the
 * hash.
 */
namespace NorvaFen.Accounting.Core;

public static class FixedAssetProjectionFingerprint
{
    public static string Compute(FixedAssetProjectionPlan p)
    {
        if (p == null) { throw new System.ArgumentNullException("p"); }
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(p.IsFixedAssetBearing ? "1" : "0").Append('|').Append(p.TargetAssetStatus ?? "");
        foreach (FixedAssetMovementDraft m in p.Movements)
        {
            // The invariant culture and a date-only format keep the text the same on any locale
            // and drop the time of day.
            sb.Append('|').Append(m.FixedAssetStableUid).Append('|').Append(m.MovementKind).Append('|')
                .Append(m.MovementDateLocal.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).Append('|')
                .Append(m.GrossCostDeltaMinor).Append('|').Append(m.AccumulatedDepreciationDeltaMinor);
        }
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            byte[] b = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
            // BitConverter gives dash-separated uppercase hex pairs, and removing the dashes
            // leaves 64 characters.
            return System.BitConverter.ToString(b).Replace("-", "");
        }
    }
}
