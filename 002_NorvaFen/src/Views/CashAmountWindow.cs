/*
 * Builds a dialog that asks for one money amount, pre-filled with the suggested value. It checks
 * sign and zero against the caller's flags and exposes the rounded result as Amount after
 * confirmation.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NorvaFen.Views
{
    /// <summary>
    /// Asks for a cash amount (opening balance, counted cash at close); the suggested amount is
    /// filled in and selected.
    /// </summary>
    public sealed class CashAmountWindow : Window
    {
        private readonly TextBox _amount;

        /// <summary>
        /// Set only by the confirm callback, so it stays 0 unless the input was accepted.
        /// </summary>
        public decimal Amount { get; private set; }

        public CashAmountWindow(string title, string label, string confirmText, string hint, decimal suggested, bool allowNegative = false, bool allowZero = true)
        {
            var body = DialogUi.Body(this, title);
            if (!string.IsNullOrWhiteSpace(hint)) body.Children.Add(new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap });
            // Formats the suggestion with two decimals in the current culture, so the separator
            // matches what the user types.
            _amount = DialogUi.Field(body, label, new TextBox { Text = suggested.ToString("0.00") });
            DialogUi.Buttons(this, body, confirmText, () =>
            {
                // A null result means the text could not be read as a number.
                decimal? value = DialogUi.Amount(_amount.Text);
                if (value == null) throw new InvalidOperationException("Вкажіть суму числом, наприклад 1500,00.");
                if (value < 0 && !allowNegative) throw new InvalidOperationException("Сума не може бути від’ємною.");
                // Zero is accepted by default; callers pass allowZero false when the amount must
                // be positive.
                if (value == 0 && !allowZero) throw new InvalidOperationException("Сума має бути більшою за нуль.");
                // Rounds to kopecks with midpoints away from zero, so 12.345 becomes 12.35 and
                // -12.345 becomes -12.35.
                Amount = Math.Round(value.Value, 2, MidpointRounding.AwayFromZero);
                return true;
            });
            // Focuses and selects the suggested amount, so typing replaces it outright.
            Loaded += (_, __) => { _amount.Focus(); _amount.SelectAll(); };
        }
    }
}
