/*
 * Picks the first workspace screen after startup and builds the Ukrainian context and status-bar
 * texts from the startup result. When both first database creation and recovery attention apply,
 * first creation wins and Readiness is chosen over ReviewCenter.
 */
namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingStartupUiPolicy
    {
        public static string ResolveInitialScreen(bool firstDatabaseCreation, bool recoveryAttention)
        {
            if (firstDatabaseCreation) return "Readiness";
            if (recoveryAttention) return "ReviewCenter";
            return "Dashboard";
        }

        public static string BuildContext(AccountingStartupResult startup)
        {
            if (startup == null) return "Оберіть організацію та робочий період.";
            if (startup.IsFirstDatabaseCreation)
                return "Створено нову бухгалтерську базу. Спочатку налаштуйте організацію, рахунки, період і початкові залишки у розділі «Готовність системи».";
            if (startup.Recovery != null && startup.Recovery.HasAttention)
                return "Після запуску виявлено незавершені або проблемні операції. Відкрито розділ «Потребує уваги» — перевірте їх перед звичайною роботою.";
            return "База даних перевірена, міграції актуальні, критичних recovery-блокерів на старті не виявлено.";
        }

        public static string BuildStatus(AccountingStartupResult startup)
        {
            // A null result shows only the version. A missing post-start database check shows "?"
            // for integrity and 0 migrations.
            if (startup == null) return "v0.402";
            int migrations = startup.PostDatabase == null ? 0 : startup.PostDatabase.MigrationCount;
            string integrity = startup.PostDatabase == null ? "?" : startup.PostDatabase.IntegrityCheck;
            return "v0.402  •  БД: " + integrity + "  •  міграцій: " + migrations.ToString();
        }
    }
}
