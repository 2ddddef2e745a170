/*
 * Builds the Ukrainian error dialog text shown when startup aborts. It combines the stage name,
 * advice matched to that stage, the root-cause message and the diagnostics file path.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingStartupUserMessagePolicy
    {
        public static string Build(string stage, Exception error, string diagnosticPath)
        {
            // The stage is sanitized first, and the advice is matched against that exact uppercase
            // code. Any stage not listed gets the default advice to restart and send the
            // diagnostics file.
            string s = AccountingStartupDiagnostics.SanitizeStage(stage);
            string action = "Перезапустіть програму. Якщо помилка повториться, передайте файл діагностики для перевірки.";
            if (s == "PATH_PREFLIGHT") action = "Перевірте доступ до папки даних NorvaFen Бухгалтерії та вільне місце на диску.";
            else if (s == "RUNTIME_PREFLIGHT" || s == "RUNTIME_PAYLOAD") action = "Перевірте повноту Release|x86 збірки та наявність .NET Framework 4.8. Не копіюйте окремі DLL вручну.";
            else if (s == "PRE_DATABASE_INSPECTION" || s == "POST_DATABASE_HEALTH") action = "База не була допущена до звичайної роботи. Не замінюйте Accounting.db вручну; спочатку перевірте резервні копії та діагностику.";
            else if (s == "PRE_MIGRATION_BACKUP") action = "Оновлення БД не почалося, бо не вдалося створити перевірену safety-копію. Перевірте місце на диску та права запису.";
            else if (s == "MIGRATIONS") action = "Міграція не завершена. Програма зупинена fail-closed; використайте діагностику і pre-migration backup перед будь-яким відновленням.";
            // GetBaseException reports the innermost cause, not the outer wrapper. The reason and
            // path sections are added only when non-blank, each after a blank line using "\n".
            string reason = error == null ? string.Empty : (error.GetBaseException().Message ?? string.Empty);
            string message = "NorvaFen Бухгалтерія не змогла безпечно завершити запуск.\n\nЕтап: " + s + "\n" + action;
            if (!string.IsNullOrWhiteSpace(reason)) message += "\n\nПричина: " + reason;
            if (!string.IsNullOrWhiteSpace(diagnosticPath)) message += "\n\nДіагностика: " + diagnosticPath;
            return message;
        }
    }
}
