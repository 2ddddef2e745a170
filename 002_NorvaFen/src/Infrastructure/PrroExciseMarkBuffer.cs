/*
 * Attaches excise-mark lists to sale and return item objects without changing those classes, using
 * ConditionalWeakTable so each entry lives only as long as its item. Replace runs the marks
 * through the cashier preflight normalisation. Get returns a copy, so callers cannot alter the
 * stored list. Get on an item with no marks creates an empty holder. A null item reads as empty
 * and is ignored on write.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace NorvaFen.Infrastructure
{
    public static class PrroExciseMarkBuffer
    {
        private static readonly ConditionalWeakTable<NorvaFen.Models.SaleItem, Holder> SaleMarks = new ConditionalWeakTable<NorvaFen.Models.SaleItem, Holder>();
        private static readonly ConditionalWeakTable<NorvaFen.Models.SaleReturnItem, Holder> ReturnMarks = new ConditionalWeakTable<NorvaFen.Models.SaleReturnItem, Holder>();
        private sealed class Holder { public List<string> Marks { get; set; } = new List<string>(); }
        public static IReadOnlyList<string> Get(NorvaFen.Models.SaleItem item) { return item == null ? new string[0] : SaleMarks.GetOrCreateValue(item).Marks.ToArray(); }
        public static IReadOnlyList<string> Get(NorvaFen.Models.SaleReturnItem item) { return item == null ? new string[0] : ReturnMarks.GetOrCreateValue(item).Marks.ToArray(); }
        public static void Replace(NorvaFen.Models.SaleItem item, IEnumerable<string> marks) { if (item != null) SaleMarks.GetOrCreateValue(item).Marks = Normalize(marks); }
        public static void Replace(NorvaFen.Models.SaleReturnItem item, IEnumerable<string> marks) { if (item != null) ReturnMarks.GetOrCreateValue(item).Marks = Normalize(marks); }
        public static void Clear(NorvaFen.Models.SaleItem item) { if (item != null) SaleMarks.Remove(item); }
        public static void Clear(NorvaFen.Models.SaleReturnItem item) { if (item != null) ReturnMarks.Remove(item); }
        private static List<string> Normalize(IEnumerable<string> marks) { return PrroCashierFiscalPreflightPolicy.NormalizeMarks(marks).ToList(); }
    }
}
