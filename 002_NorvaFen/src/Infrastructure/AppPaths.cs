/*
 * Works out every disk location the application uses and makes sure the folders exist. The data
 * root is a folder under the user profile, unless the QA environment variable points it elsewhere.
 * Each directory getter rebuilds its path from that root and calls Directory.CreateDirectory, so
 * callers always get a folder that exists. File-path properties only join strings, although they
 * create their parent folder along the way. The license folder is resolved separately, outside the
 * data root. EnsureDataLayoutAndMigrateLegacy builds the folder tree, writes a readme once, and
 * copies an older database and backups from LocalApplicationData. It copies only when no database
 * exists yet, so it must run before anything creates the database file.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace NorvaFen.Infrastructure
{
    public static class AppPaths
    {
        /// <summary>
        /// Folder name under the user profile that holds all application data. Changing it would
        /// point the app at an empty folder, and the existing database and settings would no longer
        /// be found.
        /// </summary>
        private const string DataFolderName = "RetailPOS_Data";
        /// <summary>
        /// When this variable is set to anything but whitespace, it replaces the whole data root
        /// and also turns off legacy migration in EnsureDataLayoutAndMigrateLegacy.
        /// </summary>
        private const string QaDataDirectoryEnvironmentVariable = "NORVAFEN_QA_DATA_DIRECTORY";

        /// <summary>
        /// Reads the variable fresh on every call and treats whitespace-only as unset, the same
        /// test DataDirectory uses, so the two always agree within one moment of the process.
        /// </summary>
        public static bool IsQaDataDirectoryOverridden => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(QaDataDirectoryEnvironmentVariable));


        /// <summary>
        /// Nothing is cached: the variable and the folder are checked again on every access, so
        /// changing the variable while the process runs moves every later path.
        /// </summary>
        public static string DataDirectory
        {
            get
            {
                // The override is trimmed, expanded, then made absolute. For example, "  %TEMP%\qa
                // " becomes the expanded temp path plus "\qa". A relative value such as "qa"
                // resolves against the current working directory.
                string overridePath = Environment.GetEnvironmentVariable(QaDataDirectoryEnvironmentVariable);
                string dir = string.IsNullOrWhiteSpace(overridePath)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), DataFolderName)
                    : Path.GetFullPath(Environment.ExpandEnvironmentVariables(overridePath.Trim()));
                // Does nothing if the folder already exists. It throws if the path is invalid or
                // cannot be created, and that exception reaches whoever read the property.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Reading DataDirectory first means the root is created before the Database subfolder.
        /// </summary>
        public static string DatabaseDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "Database");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Only the Database folder is created here; the database file itself is not touched.
        /// </summary>
        public static string DatabasePath => Path.Combine(DatabaseDirectory, "retailpos.db");

        public static string BackupRootDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "Backups");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Two levels deep: reading this property creates Backups through BackupRootDirectory, then
        /// Local beneath it.
        /// </summary>
        public static string BackupDirectory
        {
            get
            {
                string dir = Path.Combine(BackupRootDirectory, "Local");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Destination for old-format backup files copied from LegacyDataDirectory during
        /// migration.
        /// </summary>
        public static string LegacyBackupDirectory
        {
            get
            {
                string dir = Path.Combine(BackupRootDirectory, "Legacy");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string LogDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "Logs");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// This class only supplies paths into this folder; the encryption described for the files
        /// under it happens elsewhere.
        /// </summary>
        public static string SecretsDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "Secrets");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// This folder is independent of DataDirectory and the QA override. By default it sits
        /// under LocalApplicationData\NorvaFen\License. NORVAFEN_LICENSE_DIRECTORY is trimmed,
        /// expanded and made absolute, the same way as the data override.
        /// </summary>
        public static string LicenseDirectory
        {
            // Because this folder sits outside DataDirectory, EnsureDataLayoutAndMigrateLegacy
            // never creates it. It appears on the first read of this property or of
            // LicenseFilePath.
            get
            {
                string overridePath = Environment.GetEnvironmentVariable("NORVAFEN_LICENSE_DIRECTORY");
                string dir = string.IsNullOrWhiteSpace(overridePath)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvaFen", "License")
                    : Path.GetFullPath(Environment.ExpandEnvironmentVariables(overridePath.Trim()));
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Reading this path creates the license folder but not the file.
        /// </summary>
        public static string LicenseFilePath => Path.Combine(LicenseDirectory, "norvafen-license.txt");

        public static string ExportDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "Exports");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string ImportDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "Imports");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Nested under Imports, so reading it creates Imports first and then ClientShop.
        /// </summary>
        public static string ClientShopImportDirectory
        {
            get
            {
                string dir = Path.Combine(ImportDirectory, "ClientShop");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Kept under Tools rather than Imports, so clearing the ClientShop import files leaves
        /// this folder alone.
        /// </summary>
        public static string ClientShopFirebirdDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "Tools", "Firebird25");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Reading any of these log paths creates the Logs folder as a side effect but never the
        /// log file itself.
        /// </summary>
        public static string StartupErrorLogPath => Path.Combine(LogDirectory, "startup-error.log");
        public static string BackupErrorLogPath => Path.Combine(LogDirectory, "backup-error.log");
        public static string RecoveryLogPath => Path.Combine(LogDirectory, "recovery.log");
        public static string ApplicationLogPath => Path.Combine(LogDirectory, "application.log");
        public static string SecurityLogPath => Path.Combine(LogDirectory, "security.log");
        public static string NetworkSyncLogPath => Path.Combine(LogDirectory, "network-sync.log");
        public static string GoogleDriveLogPath => Path.Combine(LogDirectory, "google-drive.log");
        public static string DatabaseResetLogPath => Path.Combine(LogDirectory, "database-reset.log");
        /// <summary>
        /// Settings files sit directly in the data root, so they move with the QA override along
        /// with everything else.
        /// </summary>
        public static string LoginSettingsPath => Path.Combine(DataDirectory, "login-settings.txt");
        public static string AppearanceSettingsPath => Path.Combine(DataDirectory, "appearance-settings.ini");
        public static string LanguageSettingsPath => Path.Combine(DataDirectory, "language-settings.ini");

        /// <summary>
        /// Math.Max clamps negative ids to zero, so userId -5 gives "main-menu-user-0.ini" and
        /// shares a file with user 0. Id 42 gives "main-menu-user-42.ini".
        /// </summary>
        public static string MainMenuSettingsPath(long userId)
            => Path.Combine(DataDirectory, "main-menu-user-" + Math.Max(0L, userId) + ".ini");

        /// <summary>
        /// Same clamping as MainMenuSettingsPath: any negative id maps to the "-user-0" file.
        /// </summary>
        public static string DashboardSettingsPath(long userId)
            => Path.Combine(DataDirectory, "dashboard-user-" + Math.Max(0L, userId) + ".ini");
        public static string SalesCartColumnsSettingsPath => Path.Combine(DataDirectory, "sales-cart-columns.ini");
        public static string RetailPriceSettingsPath => Path.Combine(DataDirectory, "retail-price-settings.ini");
        public static string QuickProductsSettingsPath => Path.Combine(DataDirectory, "quick-products.ini");
        public static string ModuleSettingsPath => Path.Combine(DataDirectory, "modules-settings.ini");
        public static string WindowLayoutPath => Path.Combine(DataDirectory, "window-layout.ini");
        public static string DataGridLayoutPath => Path.Combine(DataDirectory, "data-grid-layout.ini");
        public static string PurchasesViewLayoutPath => Path.Combine(DataDirectory, "purchases-view-layout.ini");
        /// <summary>
        /// Per-user file with the same zero clamp for negative ids as the other per-user settings
        /// paths.
        /// </summary>
        public static string SidebarLayoutPath(long userId) => Path.Combine(DataDirectory, "sidebar-layout-user-" + Math.Max(0L, userId) + ".ini");
        /// <summary>
        /// Несекретні налаштування ПРРО/CheckBox.
        /// Паролі, PIN і ключі тут НЕ зберігаються.
        /// </summary>
        public static string CheckBoxSettingsPath => Path.Combine(DataDirectory, "checkbox-settings.ini");

        /// <summary>
        /// Зашифровані локальні секрети CheckBox. Windows DPAPI прив'язує їх до поточного користувача.
        /// </summary>
        public static string CheckBoxSecretsPath => Path.Combine(SecretsDirectory, "checkbox-secrets.dat");

        /// <summary>Зашифрований токен доступу до Sandbox еАкцизу (Windows DPAPI).</summary>
        public static string EExciseTokenPath => Path.Combine(SecretsDirectory, "eexcise-token.dat");

        /// <summary>
        /// Log path for CheckBox; like the other log paths, it only ensures the Logs folder exists.
        /// </summary>
        public static string CheckBoxLogPath => Path.Combine(LogDirectory, "checkbox.log");

        /// <summary>Несекретні описи профілів КЕП.</summary>
        public static string PrroKepProfilesPath => Path.Combine(DataDirectory, "prro-kep-profiles.json");

        public static string PrroDpsLogPath => Path.Combine(LogDirectory, "prro-dps-test.log");

        /// <summary>Параметри COM/USB підключення апаратного РРО MINI-T400ME.</summary>
        public static string MiniT400SettingsPath => Path.Combine(DataDirectory, "mini-t400-settings.ini");

        /// <summary>Зашифровані паролі MINI-T400ME (Windows DPAPI).</summary>
        public static string MiniT400SecretsPath => Path.Combine(SecretsDirectory, "mini-t400-secrets.dat");

        public static string MiniT400LogPath => Path.Combine(LogDirectory, "mini-t400.log");

        /// <summary>
        /// Only a path is produced here; the marker file is not created or checked by this class.
        /// </summary>
        public static string SessionMarkerPath => Path.Combine(DataDirectory, "retailpos.running");
        public static string BackupSettingsPath => Path.Combine(DataDirectory, "backup-settings.ini");
        /// <summary>
        /// Both Google Drive files go under Secrets rather than the data root, so reading either
        /// path creates the Secrets folder.
        /// </summary>
        public static string GoogleDriveCredentialsPath => Path.Combine(SecretsDirectory, "google-drive-credentials.json");
        public static string GoogleDriveTokenPath => Path.Combine(SecretsDirectory, "google-drive-token.dat");
        public static string NetworkDeviceIdentityPath => Path.Combine(DataDirectory, "network-device.ini");
        public static string CloudSyncSettingsPath => Path.Combine(DataDirectory, "cloud-sync-settings.ini");
        public static string CloudSyncSecretsPath => Path.Combine(SecretsDirectory, "cloud-sync-secrets.dat");

        public static string AccountingConnectorDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "AccountingConnector");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// All connector files share one folder under the data root, created on first access to any
        /// of these paths.
        /// </summary>
        public static string AccountingConnectorConfigurationPath => Path.Combine(AccountingConnectorDirectory, "gateway.json");
        public static string AccountingConnectorManifestPath => Path.Combine(AccountingConnectorDirectory, "integration-manifest.json");
        public static string AccountingConnectorRuntimeStatusPath => Path.Combine(AccountingConnectorDirectory, "runtime-status.json");
        public static string AccountingConnectorClientsPath => Path.Combine(AccountingConnectorDirectory, "authenticated-clients.json");
        public static string AccountingInternetRelayPendingPath => Path.Combine(AccountingConnectorDirectory, "internet-relay-pending.json");
        /// <summary>
        /// The connector token goes under Secrets, not AccountingConnectorDirectory, unlike the
        /// connector's other files.
        /// </summary>
        public static string AccountingConnectorSecretsPath => Path.Combine(SecretsDirectory, "accounting-connector-token.dat");
        public static string AccountingConnectorLogPath => Path.Combine(LogDirectory, "accounting-connector.log");
        /// <summary>
        /// Read-only source for migration. Unlike DataDirectory, it ignores the QA override and is
        /// never created.
        /// </summary>
        public static string LegacyDataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RetailPOS");

        public static void EnsureDataLayoutAndMigrateLegacy()
        {
            // Calls each directory getter and creates its folder again. Each getter already
            // creates its own parents, so the order here is not required for correctness.
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(DatabaseDirectory);
            Directory.CreateDirectory(BackupDirectory);
            Directory.CreateDirectory(LegacyBackupDirectory);
            Directory.CreateDirectory(LogDirectory);
            Directory.CreateDirectory(ExportDirectory);
            Directory.CreateDirectory(SecretsDirectory);
            Directory.CreateDirectory(ImportDirectory);
            Directory.CreateDirectory(ClientShopImportDirectory);
            Directory.CreateDirectory(ClientShopFirebirdDirectory);
            Directory.CreateDirectory(AccountingConnectorDirectory);
            // The readme is written only when absent, so an existing copy is never overwritten,
            // and a change to this text does not reach folders that already have one.
            string readmePath = Path.Combine(DataDirectory, "README-NorvaFen.txt");
            if (!File.Exists(readmePath))
            {
                File.WriteAllText(readmePath,
                    "NorvaFen — папка даних" + Environment.NewLine +
                    "=======================" + Environment.NewLine + Environment.NewLine +
                    "Для сумісності після перейменування фізична папка даних зберігає технічне ім’я RetailPOS_Data. Не перейменовуйте її вручну." + Environment.NewLine + Environment.NewLine +
                    "Database\\retailpos.db — єдина робоча база: товари, контрагенти, продажі, закупівлі, борги, каса та необов’язкові дані ПРРО." + Environment.NewLine +
                    "Backups\\Local — локальні стиснені резервні копії." + Environment.NewLine +
                    "Backups\\Legacy — копії старого формату, перенесені з попередніх версій." + Environment.NewLine +
                    "Logs — технічні журнали та інформація про аварійне відновлення; application.log містить неперервні помилки фонового обслуговування, crash-*.log — останні аварійні завершення." + Environment.NewLine +
                    "Exports — файли, які NorvaFen експортує для користувача." + Environment.NewLine +
                    "Secrets — службові файли підключень. OAuth-токен Google Drive шифрується Windows для поточного користувача." + Environment.NewLine +
                    "login-settings.txt — лише логін останнього успішного користувача для швидкого входу; PIN тут не зберігається." + Environment.NewLine +
                    "appearance-settings.ini — тема, детальна палітра, розмір і жирність шрифту інтерфейсу; облікових даних магазину тут немає." + Environment.NewLine +
                    "sales-cart-columns.ini — спільний для всіх користувачів вибір видимих колонок поточного чека." + Environment.NewLine +
                    "retail-price-settings.ini — спільний для всієї програми ступінь округлення роздрібної ціни під час додавання або оновлення товарів." + Environment.NewLine +
                    "modules-settings.ini — увімкнені додаткові бізнес-модулі; вимкнені модулі не запускають фонових задач і не показуються в інтерфейсі." + Environment.NewLine +
                    "window-layout.ini — останні розміри та позиції вікон NorvaFen; файл не містить даних магазину." + Environment.NewLine +
                    "data-grid-layout.ini — ширина та порядок колонок таблиць, налаштовані користувачем." + Environment.NewLine +
                    "purchases-view-layout.ini — співвідношення висоти таблиць закупівель і сесій після пересування розділювача." + Environment.NewLine +
                    "checkbox-settings.ini — несекретні параметри ПРРО/CheckBox; паролі, PIN та ключі тут не зберігаються." + Environment.NewLine +
                    "Secrets\\checkbox-secrets.dat — секрети CheckBox, зашифровані Windows DPAPI для поточного користувача." + Environment.NewLine +
                    "prro-kep-profiles.json — лише несекретні описи профілів КЕП; приватний ключ, PIN і пароль ключа тут не зберігаються." + Environment.NewLine +
                    "mini-t400-settings.ini — параметри COM/USB підключення апаратного РРО MINI-T400ME." + Environment.NewLine +
                    "network-device.ini — локальний DeviceId цього ПК для майбутньої мережевої синхронізації; файл не переноситься як ідентичність іншого касового пристрою." + Environment.NewLine +
                    "cloud-sync-settings.ini — лише перемикач безпечної синхронізації з кабінетом директора; адреса сервісу та секрети сюди не записуються." + Environment.NewLine + "Secrets\\cloud-sync-secrets.dat — токен цього пристрою, зашифрований Windows DPAPI для поточного користувача і ПК." + Environment.NewLine +
                    "AccountingConnector — конфігурація та manifest необов’язкового read-only підключення до NorvaFen Бухгалтерії; довгострокові секрети у відкритому вигляді тут не зберігаються." + Environment.NewLine +
                    "Secrets\\accounting-connector-token.dat — токен локального шлюзу, зашифрований Windows DPAPI для поточного користувача і ПК." + Environment.NewLine +
                    "Secrets\\mini-t400-secrets.dat — паролі касира/звітів MINI-T400ME, зашифровані Windows DPAPI." + Environment.NewLine +
                    "Imports\\ClientShop — тимчасові файли для міграції з Client-Shop. Їх можна видаляти, коли імпорт не виконується." + Environment.NewLine +
                    "Tools\\Firebird25 — службовий portable Firebird для читання backup Client-Shop." + Environment.NewLine + Environment.NewLine +
                    "Не редагуйте retailpos.db вручну. Для перенесення/відновлення використовуйте NorvaFen → Налаштування → Бекапи.");
            }
            // Портативний/QA контур не повинен отримати базу з виконавчої папки через
            // міграцію з LocalAppData\RetailPOS.
            if (File.Exists(DatabasePath) || IsQaDataDirectoryOverridden) return;
            // Migration happens only when the target database is missing, no QA override is set,
            // and the legacy database exists; any other case returns with nothing copied.
            string legacyDb = Path.Combine(LegacyDataDirectory, "retailpos.db");
            if (!File.Exists(legacyDb)) return;
            // Copies the database along with its -wal and -shm sidecars so that changes still held
            // in the write-ahead log are carried over. None of the three overwrites an existing
            // destination.
            CopyIfExists(legacyDb, DatabasePath);
            // If the sidecar is missing, CopyIfExists skips it. A failure in any of these three
            // copies is not caught and propagates to the caller, unlike the backup copies below.
            CopyIfExists(legacyDb + "-wal", DatabasePath + "-wal");
            CopyIfExists(legacyDb + "-shm", DatabasePath + "-shm");
            // Legacy backups are copied after the database, but only from the top level of the
            // folder; subfolders are ignored.
            string legacyBackups = Path.Combine(LegacyDataDirectory, "Backups");
            if (Directory.Exists(legacyBackups))
            {
                foreach (string file in Directory.GetFiles(legacyBackups, "*", SearchOption.TopDirectoryOnly))
                {
                    // Each file has its own try, so one failed copy does not stop the rest. A file
                    // whose name already exists in the Legacy folder is kept as it is.
                    try { string target = Path.Combine(LegacyBackupDirectory, Path.GetFileName(file)); if (!File.Exists(target)) File.Copy(file, target, false); }
                    catch { }
                }
            }
            // The log line is written only after the database copies succeed, since a failure
            // there would have thrown earlier. A failure to write the log is ignored.
            try { File.AppendAllText(Path.Combine(LogDirectory, "migration.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " — перенесено робочу базу з " + LegacyDataDirectory + " до " + DataDirectory + Environment.NewLine); } catch { }
        }
        /// <summary>
        /// Skips a missing source and never replaces an existing destination. If the destination
        /// appears between the check and the copy, File.Copy throws because overwrite is false.
        /// </summary>
        private static void CopyIfExists(string source, string destination) { if (File.Exists(source) && !File.Exists(destination)) File.Copy(source, destination, false); }
    }
}
