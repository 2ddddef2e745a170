/*
 * Builds a read-only window listing six facts about the installation. Each fact is computed by its
 * own function, and a failure is shown in place of the value.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;

namespace NorvaFen.Views
{
    /// <summary>
    /// Facts about this installation: version, data folder, database size, the newest backup,
    /// licence state and computer id.
    /// </summary>
    public sealed class AdditionalInfoWindow : Window
    {
        public AdditionalInfoWindow()
        {
            var body = DialogUi.Body(this, "Додаткова інформація", 560);
            // Evaluates the value inside a try, so one unavailable source shows "недоступно: "
            // plus the error message while the other lines still appear.
            void Line(string label, Func<string> value)
            {
                string text;
                try { text = value(); } catch (Exception ex) { text = "недоступно: " + ex.Message; }
                body.Children.Add(new TextBlock { Text = label + ": " + text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) });
            }
            Line("Версія", () => Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Line("Папка даних", () => AppPaths.DataDirectory);
            // Bytes divided by 1048576 give megabytes; for example, 5,242,880 bytes show as "5.0
            // MB".
            Line("База даних", () => File.Exists(AppPaths.DatabasePath) ? (new FileInfo(AppPaths.DatabasePath).Length / 1048576.0).ToString("0.0") + " MB" : "ще не створена");
            // Shows the first entry GetBackups returns, or "немає" when it returns none.
            Line("Остання резервна копія", () => new BackupService().GetBackups().Select(x => x.CreatedAt.ToString("dd.MM.yyyy HH:mm") + " · " + x.Kind).FirstOrDefault() ?? "немає");
            Line("Ліцензія", () => new LicenseService().GetStatus().Message);
            Line("Computer ID", () => new ComputerIdentityService().GetComputerId());
            // The button has no click handler. Because IsCancel is set, clicking it, or pressing
            // Enter through IsDefault or Esc, closes the window when it is shown as a dialog.
            var close = new Button { Content = "Закрити", MinWidth = 100, Height = 30, IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            body.Children.Add(close);
        }
    }
}
