/*
 * Edits the excise marks for one sale or return line. Its two public constructors adapt either
 * item type to a read from PrroExciseMarkBuffer and a save callback that replaces the buffer
 * entries. On save the text is split into lines and normalized. The result must match the required
 * count exactly and contain no duplicates before the callback runs and the dialog closes with a
 * true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class PrroExciseMarksWindow : Window
    {
        /// <summary>
        /// A negative value means no whole-piece count could be set for the quantity, and saving is
        /// then always refused.
        /// </summary>
        private readonly int _requiredCount;
        private readonly Action<IEnumerable<string>> _save;

        /// <summary>
        /// A null item gives a null product name and quantity 0. The item itself is still passed to
        /// the buffer calls unchanged.
        /// </summary>
        public PrroExciseMarksWindow(SaleItem item, int requiredCount)
            : this(item?.ProductName, item?.Quantity ?? 0m, requiredCount, PrroExciseMarkBuffer.Get(item), x => PrroExciseMarkBuffer.Replace(item, x))
        {
        }

        public PrroExciseMarksWindow(SaleReturnItem item, int requiredCount)
            : this(item?.ProductName, item?.Quantity ?? 0m, requiredCount, PrroExciseMarkBuffer.Get(item), x => PrroExciseMarkBuffer.Replace(item, x))
        {
        }

        private PrroExciseMarksWindow(string productName, decimal quantity, int requiredCount, IEnumerable<string> current, Action<IEnumerable<string>> save)
        {
            _requiredCount = requiredCount;
            _save = save ?? throw new ArgumentNullException(nameof(save));
            InitializeComponent();
            TitleText.Text = "Марки · " + (productName ?? "товар");
            // The hint text switches to an explanation when requiredCount is negative.
            HintText.Text = requiredCount >= 0
                ? "Кількість: " + quantity.ToString("0.###") + ". Потрібно рівно " + requiredCount.ToString() + " унікальних марк."
                : "Для цієї кількості неможливо визначити безпечну поштучну кількість марок.";
            // The box is prefilled with the current marks after normalization, one per line.
            MarksBox.Text = string.Join(Environment.NewLine, PrroCashierFiscalPreflightPolicy.NormalizeMarks(current));
            // The caret goes to the end of the text so new marks are appended.
            Loaded += (s, e) => { MarksBox.Focus(); MarksBox.CaretIndex = MarksBox.Text.Length; };
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e) { Save(); }
        private void CancelButton_OnClick(object sender, RoutedEventArgs e) { DialogResult = false; }

        private void Save()
        {
            // All three line-ending forms are split. Empty entries are kept here and handed to
            // NormalizeMarks along with the rest.
            var marks = PrroCashierFiscalPreflightPolicy.NormalizeMarks((MarksBox.Text ?? string.Empty).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None));
            // The checks run in a fixed order: an invalid required count first, then the count,
            // then duplicates, each stopping at its first failure.
            if (_requiredCount < 0)
            {
                MessageBox.Show(this, "Поштучне маркування не підтримує дробову/некоректну кількість. Спочатку виправте кількість товару.", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (marks.Count != _requiredCount)
            {
                MessageBox.Show(this, "Потрібно ввести рівно " + _requiredCount.ToString() + " марк.; зараз введено " + marks.Count.ToString() + ".", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Comparison is ordinal, so marks differ by case and exact characters. With 3
            // required, "A", "a", "A" passes the count check but has only 2 distinct values and is
            // rejected.
            if (marks.Distinct(StringComparer.Ordinal).Count() != marks.Count)
            {
                MessageBox.Show(this, "Список містить дубль марки. Кожна марка в документі має бути унікальною.", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The callback writes the marks before DialogResult is set. Setting DialogResult
            // closes a window shown with ShowDialog.
            _save(marks);
            DialogResult = true;
        }

        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; DialogResult = false; return; }
            // Only Ctrl+Enter saves. A plain Enter goes to the text box.
            if (e.Key == System.Windows.Input.Key.Return && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                e.Handled = true;
                Save();
            }
        }
    }
}
