/*
 * Shows every message box as a styled RetailMessageBoxWindow. All overloads funnel into the
 * six-argument Show, which localizes the text and caption, picks an owner window and maps a
 * dismissal without a choice to a default result. Because the class sits in the NorvaFen
 * namespace, MessageBox.Show calls in NorvaFen namespaces resolve here before the imported
 * System.Windows type. ShowMiniT400Retry reuses the window with relabelled buttons and reduces the
 * answer to a bool.
 */
using System.Linq;
using System.Windows;

namespace NorvaFen
{
 public static class MessageBox
 {
  /// <summary>
  /// Overloads without a button set use OK; those with one take DefaultFor, so YesNo defaults to
  /// No.
  /// </summary>
  public static MessageBoxResult Show(string messageBoxText) => Show(null, messageBoxText, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK);
  public static MessageBoxResult Show(string messageBoxText, string caption) => Show(null, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK);
  public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button) => Show(null, messageBoxText, caption, button, MessageBoxImage.None, DefaultFor(button));
  public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) => Show(null, messageBoxText, caption, button, icon, DefaultFor(button));
  public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) => Show(null, messageBoxText, caption, button, icon, defaultResult);
  public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) => Show(owner, messageBoxText, caption, button, icon, DefaultFor(button));
  public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
  {
   var window = new NorvaFen.Views.RetailMessageBoxWindow(NorvaFen.Infrastructure.LocalizationService.T(messageBoxText), NorvaFen.Infrastructure.LocalizationService.T(caption), button, icon, defaultResult);
   var actualOwner = owner ?? FindOwner();
   // Only a visible owner is attached; otherwise the box centres on the screen. The
   // ReferenceEquals check stops the new window from being made its own owner.
   if (actualOwner != null && actualOwner.IsVisible && !ReferenceEquals(actualOwner, window)) window.Owner = actualOwner;
   else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
   window.ShowDialog();
   // Closing with no choice made counts as the safe default: Cancel when offered, No for Yes/No, otherwise OK.
   if (window.Result != MessageBoxResult.None) return window.Result;
   return button == MessageBoxButton.OKCancel || button == MessageBoxButton.YesNoCancel ? MessageBoxResult.Cancel : DefaultFor(button);
  }
  /// <summary>
  /// Only YesNo maps to No. Every other set, including YesNoCancel, maps to OK, which is why Show
  /// handles the Cancel cases before calling this.
  /// </summary>
  static MessageBoxResult DefaultFor(MessageBoxButton button) => button == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.OK;

  /// <summary>
  /// The text is passed as given, without localization. Returns true only for the button mapped to
  /// Yes; the other button or closing the window returns false.
  /// </summary>
  public static bool ShowMiniT400Retry(Window? owner, string message)
  {
   var window = new NorvaFen.Views.RetailMessageBoxWindow(
    message,
    "MINI-T400ME — результат фіскалізації",
    MessageBoxButton.YesNo,
    MessageBoxImage.Warning,
    MessageBoxResult.No);
   window.UseRetryAndOkLabels();
   var actualOwner = owner ?? FindOwner();
   if (actualOwner != null && actualOwner.IsVisible) window.Owner = actualOwner;
   window.ShowDialog();
   return window.Result == MessageBoxResult.Yes;
  }

  /// <summary>
  /// Prefers the currently active window and falls back to MainWindow, which can still be null
  /// early in startup.
  /// </summary>
  static Window? FindOwner() => (Application.Current == null ? null : Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)) ?? Application.Current?.MainWindow;
 }
}
