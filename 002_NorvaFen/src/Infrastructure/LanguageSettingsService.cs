/*
 * Keeps the interface language in its own key=value file. Load reads LanguageCode with "uk" as the
 * default, and Save writes only that key; both pass the code through AppLanguageCodes.Normalize.
 */
namespace NorvaFen.Infrastructure
{
    public sealed class LanguageSettings
    {
        public string LanguageCode { get; set; } = "uk";
    }

    /// <summary>The interface language, read once at start; a change applies from the next start.</summary>
    public sealed class LanguageSettingsService
    {
        private readonly string _path;

        public LanguageSettingsService(string path = null) { _path = path ?? AppPaths.LanguageSettingsPath; }

        public LanguageSettings Load()
        {
            return new LanguageSettings { LanguageCode = AppLanguageCodes.Normalize(IniSettingsFile.Read(_path).Get("LanguageCode", "uk")) };
        }

        public void Save(LanguageSettings settings)
        {
            // The null-conditional lets a null settings object pass a null code to Normalize.
            IniSettingsFile.Write(_path, new[] { new System.Collections.Generic.KeyValuePair<string, string>("LanguageCode", AppLanguageCodes.Normalize(settings?.LanguageCode)) });
        }
    }
}
