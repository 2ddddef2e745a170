/*
 * Persists shop-wide and per-user settings. Most classes pass objects or key/value pairs to
 * IniSettingsFile at paths from AppPaths, and secrets go through its protected read and write.
 * Analytics preferences are JSON, written to a temporary file and then swapped into place. The
 * retail rounding mode is also pushed into PricingRules. MINI-T400ME settings are validated, and
 * their parity normalized, before they are saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class RetailPriceSettings
    {
        /// <summary>
        /// Value a newly constructed settings object starts with.
        /// </summary>
        public RetailPriceRoundingMode RoundingMode { get; set; } = RetailPriceRoundingMode.LegacyDownTenth;
    }

    /// <summary>The shop-wide rounding of retail prices; applied to PricingRules at start and on save.</summary>
    public sealed class RetailPriceSettingsService
    {
        /// <summary>
        /// Reading and applying together keeps PricingRules in step with the file at start.
        /// </summary>
        public RetailPriceSettings LoadAndApply()
        {
            RetailPriceSettings settings = IniSettingsFile.ReadObject<RetailPriceSettings>(AppPaths.RetailPriceSettingsPath);
            Apply(settings);
            return settings;
        }

        /// <summary>
        /// Save only writes the file; Apply has to be called as well for PricingRules to use the
        /// new mode.
        /// </summary>
        public void Save(RetailPriceSettings settings) => IniSettingsFile.WriteObject(AppPaths.RetailPriceSettingsPath, settings ?? throw new ArgumentNullException(nameof(settings)));

        public void Apply(RetailPriceSettings settings) => PricingRules.ConfigureRetailPriceRounding(settings.RoundingMode);
    }

    /// <summary>Which main-menu sections a user has hidden.</summary>
    public sealed class MainMenuSettingsService
    {
        public MainMenuSettings Load(long userId)
        {
            string hidden = IniSettingsFile.Read(AppPaths.MainMenuSettingsPath(userId)).Get("Hidden");
            // Hidden is stored as one comma-separated value; "sales,,stock " loads as "sales" and
            // "stock", with empty entries dropped and spaces trimmed.
            return new MainMenuSettings { HiddenKeys = hidden.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList() };
        }

        public void Save(long userId, MainMenuSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // A null key list is saved as an empty value, which loads back as an empty list.
            IniSettingsFile.Write(AppPaths.MainMenuSettingsPath(userId), new[] { new KeyValuePair<string, string>("Hidden", string.Join(",", settings.HiddenKeys ?? new List<string>())) });
        }
    }

    /// <summary>The dashboard blocks and chart a user chose to see; the modern dashboard keeps its own choice.</summary>
    public sealed class DashboardDisplaySettingsService
    {
        private readonly bool _modern;

        public DashboardDisplaySettingsService(bool modern = false) { _modern = modern; }

        /// <summary>
        /// The modern dashboard swaps the extension of the ordinary path, so a path ending "x.ini"
        /// becomes "x.modern.ini" and the two choices never overwrite each other.
        /// </summary>
        private string PathFor(long userId) => _modern ? System.IO.Path.ChangeExtension(AppPaths.DashboardSettingsPath(userId), ".modern.ini") : AppPaths.DashboardSettingsPath(userId);

        public DashboardDisplaySettings Load(long userId) => IniSettingsFile.ReadObject<DashboardDisplaySettings>(PathFor(userId));

        public void Save(long userId, DashboardDisplaySettings settings) => IniSettingsFile.WriteObject(PathFor(userId), settings ?? throw new ArgumentNullException(nameof(settings)));
    }

    /// <summary>A user's last analytics query, kept as JSON like the director's settings.</summary>
    public sealed class AnalyticsSettingsService
    {
        /// <summary>
        /// A negative user id is clamped to 0, so -3 reads and writes analytics-user-0.json.
        /// </summary>
        private static string PathFor(long userId) => Path.Combine(AppPaths.DataDirectory, "analytics-user-" + Math.Max(0L, userId) + ".json");

        public AnalyticsPreferences Load(long userId)
        {
            try
            {
                string path = PathFor(userId);
                // A missing file or one larger than 1048576 bytes (1 MiB) gives default
                // preferences; the catch below does the same for unreadable or malformed JSON, so
                // Load does not throw.
                if (!File.Exists(path) || new FileInfo(path).Length > 1048576) return new AnalyticsPreferences();
                return new JavaScriptSerializer().Deserialize<AnalyticsPreferences>(File.ReadAllText(path, Encoding.UTF8)) ?? new AnalyticsPreferences();
            }
            catch (Exception)
            {
                return new AnalyticsPreferences();
            }
        }

        public void Save(long userId, AnalyticsPreferences preferences)
        {
            if (preferences == null) throw new ArgumentNullException(nameof(preferences));
            // The temporary file sits beside the target with a unique name, so the later replace
            // or move stays within one directory.
            string path = PathFor(userId), temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(preferences), new UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save moves the temporary
                // file instead.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally
            {
                // After a successful replace or move the temporary file is gone; this removes it
                // only when writing or swapping failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    public sealed class CloudSyncSettings
    {
        public bool Enabled { get; set; }
    }

    public sealed class CloudSyncSecrets
    {
        public string DeviceToken { get; set; } = string.Empty;
    }

    /// <summary>Cloud sync switch and the device token the enrolment returned (encrypted for the Windows user).</summary>
    public sealed class CloudSyncSettingsService
    {
        public CloudSyncSettings Load() => IniSettingsFile.ReadObject<CloudSyncSettings>(AppPaths.CloudSyncSettingsPath);

        public void Save(CloudSyncSettings settings) => IniSettingsFile.WriteObject(AppPaths.CloudSyncSettingsPath, settings ?? throw new ArgumentNullException(nameof(settings)));

        public CloudSyncSecrets LoadSecrets() => IniSettingsFile.ReadProtected<CloudSyncSecrets>(AppPaths.CloudSyncSecretsPath);

        public void SaveSecrets(CloudSyncSecrets secrets) => IniSettingsFile.WriteProtected(AppPaths.CloudSyncSecretsPath, secrets ?? throw new ArgumentNullException(nameof(secrets)));

        /// <summary>
        /// Enrolment means only that the protected secrets hold a non-blank device token.
        /// </summary>
        public bool IsEnrolled() => !string.IsNullOrWhiteSpace(LoadSecrets().DeviceToken);
    }

    /// <summary>Connection of the MINI-T400ME register; the passwords are kept encrypted apart from the settings.</summary>
    public sealed class MiniT400SettingsService
    {
        /// <summary>
        /// Validate accepts only these rates; GetSupportedBaudRates returns this same array as a
        /// read-only list.
        /// </summary>
        private static readonly int[] BaudRates = { 9600, 19200, 38400, 57600, 115200 };
        private static readonly string[] Parities = { "None", "Even", "Odd", "Mark", "Space" };

        public MiniT400Settings Load() => IniSettingsFile.ReadObject<MiniT400Settings>(AppPaths.MiniT400SettingsPath);

        public void Save(MiniT400Settings settings)
        {
            Validate(settings);
            IniSettingsFile.WriteObject(AppPaths.MiniT400SettingsPath, settings);
        }

        public MiniT400Secrets LoadSecrets() => IniSettingsFile.ReadProtected<MiniT400Secrets>(AppPaths.MiniT400SecretsPath);

        public void SaveSecrets(MiniT400Secrets secrets) => IniSettingsFile.WriteProtected(AppPaths.MiniT400SecretsPath, secrets ?? throw new ArgumentNullException(nameof(secrets)));

        public static IReadOnlyList<int> GetSupportedBaudRates() => BaudRates;

        /// <summary>
        /// Matches after trimming and ignoring case, so " even " gives "Even"; null, blank or
        /// unknown values give "None".
        /// </summary>
        public static string NormalizeParity(string parity) => Parities.FirstOrDefault(x => string.Equals(x, (parity ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) ?? "None";

        /// <summary>
        /// Throws InvalidOperationException with localized text at the first rule that fails.
        /// DebtPaymentType may be 0, while the cashier, tax group and department numbers must be at
        /// least 1.
        /// </summary>
        public static void Validate(MiniT400Settings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (string.IsNullOrWhiteSpace(settings.PortName)) throw new InvalidOperationException(LocalizationService.T("Вкажіть порт MINI-T400ME."));
            if (!BaudRates.Contains(settings.BaudRate)) throw new InvalidOperationException(LocalizationService.T("Непідтримувана швидкість порту") + ": " + settings.BaudRate);
            if (settings.StopBits != 1 && settings.StopBits != 2) throw new InvalidOperationException(LocalizationService.T("Стопових бітів може бути 1 або 2."));
            if (settings.ReadTimeoutMs < 100 || settings.WriteTimeoutMs < 100) throw new InvalidOperationException(LocalizationService.T("Тайм-аут порту замалий."));
            if (settings.CashierNumber < 1 || settings.TaxGroup < 1 || settings.Department < 1 || settings.DebtPaymentType < 0)
                throw new InvalidOperationException(LocalizationService.T("Номери касира, податкової групи та відділу починаються з 1."));
            // Parity is normalized in place, and only after every check has passed, so Save writes
            // the canonical name.
            settings.Parity = NormalizeParity(settings.Parity);
        }
    }
}
