/*
 * Keeps one process-wide interface language and its culture. Initialize reduces any code to en, ru
 * or uk, picks en-US, ru-RU or uk-UA, and installs that culture on the calling thread and as the
 * default for other threads, so dates and numbers follow it everywhere. LanguageNativeName uses
 * the same Normalize, so both read a code the same way.
 */
using System;
using System.Globalization;
using System.Threading;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// The interface language. The texts in the code are Ukrainian; T returns them unchanged, as
    /// the program has no translation table yet, while the culture drives dates and numbers.
    /// </summary>
    public static class LocalizationService
    {
        /// <summary>
        /// Starts as uk so that IsUkrainian and CurrentCulture agree before Initialize has run.
        /// </summary>
        public static string LanguageCode { get; private set; } = "uk";

        public static CultureInfo CurrentCulture { get; private set; } = CultureInfo.GetCultureInfo("uk-UA");

        public static bool IsUkrainian => LanguageCode == "uk";

        public static void Initialize(string languageCode)
        {
            LanguageCode = AppLanguageCodes.Normalize(languageCode);
            CurrentCulture = CultureInfo.GetCultureInfo(LanguageCode == "en" ? "en-US" : LanguageCode == "ru" ? "ru-RU" : "uk-UA");
            Thread.CurrentThread.CurrentCulture = CurrentCulture;
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            // The default properties reach threads that never set a culture of their own; setting
            // only the current thread would leave those on the system culture.
            CultureInfo.DefaultThreadCurrentCulture = CurrentCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CurrentCulture;
        }

        public static string T(string text)
        {
            return TryTranslate(text, out string translated) ? translated : text;
        }

        public static bool TryTranslate(string text, out string translated)
        {
            translated = text;
            return false;
        }

        public static string LanguageNativeName(string languageCode)
        {
            switch (AppLanguageCodes.Normalize(languageCode))
            {
                case "en": return "English";
                case "ru": return "Русский";
                default: return "Українська";
            }
        }
    }

    public static class AppLanguageCodes
    {
        public static string Normalize(string code)
        {
            // Null becomes empty and case is folded, so " EN-gb" gives "en"; anything not starting
            // with en or ru, including "" and "de", falls to "uk".
            string value = (code ?? "").Trim().ToLowerInvariant();
            if (value.StartsWith("en", StringComparison.Ordinal)) return "en";
            if (value.StartsWith("ru", StringComparison.Ordinal)) return "ru";
            return "uk";
        }
    }
}
