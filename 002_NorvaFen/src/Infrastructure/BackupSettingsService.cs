/*
 * Holds the extra backup destinations and persists them in an INI file. Load reads three keys and
 * falls back to false for both flags when they are missing. Save checks that an enabled network
 * copy has a folder, then writes all three keys with the folder trimmed.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Infrastructure
{
    public sealed class BackupSettings
    {
        public bool NetworkEnabled { get; set; }
        public string NetworkPath { get; set; } = string.Empty;
        public bool GoogleDriveEnabled { get; set; }
    }

    /// <summary>Where copies go besides the local Backups folder: a network folder and Google Drive.</summary>
    public sealed class BackupSettingsService
    {
        private readonly string _path;

        public BackupSettingsService(string path = null) { _path = path ?? AppPaths.BackupSettingsPath; }

        public BackupSettings Load()
        {
            var values = IniSettingsFile.Read(_path);
            return new BackupSettings
            {
                NetworkEnabled = values.GetBool("NetworkEnabled", false),
                NetworkPath = values.Get("NetworkPath"),
                GoogleDriveEnabled = values.GetBool("GoogleDriveEnabled", false)
            };
        }

        public void Save(BackupSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // A blank folder is accepted while the network copy is disabled; a whitespace-only
            // folder is refused while it is enabled.
            if (settings.NetworkEnabled && string.IsNullOrWhiteSpace(settings.NetworkPath))
                throw new InvalidOperationException(LocalizationService.T("Вкажіть мережеву папку для резервних копій."));
            // A null folder is written as an empty string, and the boolean flags are stored as
            // True or False.
            IniSettingsFile.Write(_path, new[]
            {
                new KeyValuePair<string, string>("NetworkEnabled", settings.NetworkEnabled.ToString()),
                new KeyValuePair<string, string>("NetworkPath", (settings.NetworkPath ?? string.Empty).Trim()),
                new KeyValuePair<string, string>("GoogleDriveEnabled", settings.GoogleDriveEnabled.ToString())
            });
        }
    }
}
