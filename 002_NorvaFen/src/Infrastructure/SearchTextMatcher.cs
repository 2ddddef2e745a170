using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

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

        /// <summary>SQL LIKE (% any run, _ one character) with Unicode case folding; SQLite's own LIKE folds ASCII only.</summary>
        public static bool? Like(string pattern, string value)
        {
            if (pattern == null || value == null) return null;
            var regex = new StringBuilder("^");
            foreach (char c in pattern) regex.Append(c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()));
            return Regex.IsMatch(value, regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        }

        public static bool NormalizedContains(string source, string query)
        {
            string needle = Normalize(query);
            if (needle.Length == 0) return true;
            return Normalize(source).IndexOf(needle, StringComparison.Ordinal) >= 0;
        }
    }
}
