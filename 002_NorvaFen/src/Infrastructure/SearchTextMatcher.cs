using System;
using System.Globalization;
using System.Text;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Case- and culture-independent "contains" for Ukrainian, Russian and Latin text; SQLite gets
    /// the same rule as normalized_contains_ci, because its LOWER() folds ASCII only.
    /// </summary>
    public static class SearchTextMatcher
    {
        public static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var builder = new StringBuilder(text.Length);
            bool space = false;
            foreach (char raw in text.Normalize(NormalizationForm.FormC))
            {
                if (char.IsWhiteSpace(raw)) { space = builder.Length > 0; continue; }
                if (space) { builder.Append(' '); space = false; }
                char c = char.ToLowerInvariant(raw);
                builder.Append(c == 'ё' ? 'е' : c);
            }
            return builder.ToString();
        }

        public static bool NormalizedContains(string source, string query)
        {
            string needle = Normalize(query);
            if (needle.Length == 0) return true;
            return Normalize(source).IndexOf(needle, StringComparison.Ordinal) >= 0;
        }
    }
}
