/*
 * Shows a paginated document one page at a time, with previous and next buttons kept within range.
 * Print sends the whole document to the local printer. Only after a successful send does it run an
 * optional callback supplied by the caller. A callback failure is logged and reported as a warning
 * separate from printing errors, so the user is told the job was already sent.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using NorvaFen.Infrastructure;

namespace NorvaFen.Views
{
    public partial class PrintPreviewWindow : Window
    {
        private readonly DocumentPaginator _document;
        private readonly Action? _submitted;
        /// <summary>
        /// Zero-based index of the shown page.
        /// </summary>
        private int _page;
        public PrintPreviewWindow(DocumentPaginator document, string title, Action? submitted = null)
        {
            _document = document;
            _submitted = submitted;
            InitializeComponent();
            PrintUiTheme.Apply(this);
            Title = title;
            ShowPage();
        }
        private void ShowPage()
        {
            // The previous page visual is detached before the next page is attached to the host.
            PreviewHost.Child = null;
            PreviewHost.Child = (UIElement)_document.GetPage(_page).Visual;
            // The counter is one-based. Index 0 of a three-page document shows "1 / 3".
            PageText.Text = "Сторінка " + (_page + 1) + " / " + _document.PageCount;
            PreviousButton.IsEnabled = _page > 0;
            // Next is enabled only while another page follows. On the last page of three, index 2
            // gives 3 < 3, which is false.
            NextButton.IsEnabled = _page + 1 < _document.PageCount;
        }
        private void Previous_OnClick(object sender, RoutedEventArgs e)
        {
            if (_page <= 0)
                return;
            _page--;
            ShowPage();
        }

        private void Next_OnClick(object sender, RoutedEventArgs e)
        {
            if (_page + 1 >= _document.PageCount)
                return;
            _page++;
            ShowPage();
        }

        private void Print_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // When Print returns false, the window returns without the callback or any
                // message.
                if (!LocalDocumentPrinter.Print(_document, Title))
                    return;
                try
                {
                    // The callback has its own try, so its failure is not reported as a failed
                    // print.
                    _submitted?.Invoke();
                }
                catch (Exception logError)
                {
                    DiagnosticsService.WriteOperationalLog("label-print-log", logError);
                    MessageBox.Show(this, "Завдання передано принтеру, але журнал друку не вдалося записати. Не повторюйте друк лише через цю помилку.", "Друк", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                MessageBox.Show(this, "Завдання передано в чергу друку Windows. Перевірте результат на принтері.", "Друк", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Не вдалося надрукувати", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
    internal static class PrintUiTheme
    {
        internal static void Apply(FrameworkElement view)
        {
            // In the classic interface the window keeps its default styling.
            if (!AppearanceSettingsService.IsModernInterfaceActive) return;
            // Storing the style under typeof(Button) makes it the implicit style for every button
            // inside the view.
            view.Resources[typeof(Button)] = view.FindResource("ModernSecondaryButtonStyle");
            if (view is Control control) control.Background = view.FindResource("BgBrush") as Brush;
        }
    }
}
