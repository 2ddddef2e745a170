/*
 * Loads and saves the register settings file and the protected secrets file through
 * IniSettingsFile. It also normalizes the two free-text choices that the API client branches on.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>CheckBox cash-register settings; the licence key, PIN and password are kept encrypted apart.</summary>
    public sealed class CheckBoxSettingsService
    {
        public CheckBoxSettings Load() => IniSettingsFile.ReadObject<CheckBoxSettings>(AppPaths.CheckBoxSettingsPath);

        /// <summary>
        /// A null settings object throws before the file is touched.
        /// </summary>
        public void Save(CheckBoxSettings settings) => IniSettingsFile.WriteObject(AppPaths.CheckBoxSettingsPath, settings ?? throw new ArgumentNullException(nameof(settings)));

        public CheckBoxSecrets LoadSecrets() => IniSettingsFile.ReadProtected<CheckBoxSecrets>(AppPaths.CheckBoxSecretsPath);

        public void SaveSecrets(CheckBoxSecrets secrets) => IniSettingsFile.WriteProtected(AppPaths.CheckBoxSecretsPath, secrets ?? throw new ArgumentNullException(nameof(secrets)));

        /// <summary>Anything but an explicit "Production" is the test cash register.</summary>
        public static string NormalizeEnvironment(string environment) =>
            string.Equals((environment ?? string.Empty).Trim(), "Production", StringComparison.OrdinalIgnoreCase) ? "Production" : "Test";

        /// <summary>
        /// Anything but an explicit Password, ignoring case and surrounding spaces, means PIN
        /// sign-in. For example, " password " gives Password and null gives PinCode.
        /// </summary>
        public static string NormalizeAuthMode(string authMode) =>
            string.Equals((authMode ?? string.Empty).Trim(), "Password", StringComparison.OrdinalIgnoreCase) ? "Password" : "PinCode";
    }
}
