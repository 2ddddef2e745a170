using System;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>
    /// A payment to a supplier: amount (at most the debt), cash or bank, comment. The caller
    /// records it.
    /// </summary>
    public sealed class SupplierPaymentWindow : Window
    {
        public decimal Amount { get; private set; }
        public string PaymentMethod { get; private set; }
        public string Comment { get; private set; }

        public SupplierPaymentWindow(Supplier supplier)
        {
            var body = DialogUi.Body(this, "Оплата постачальнику");
            body.Children.Add(new TextBlock { Text = supplier.Name + " · борг " + supplier.Debt.ToString("N2") + " грн", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // The amount starts at the full debt.
            var amount = DialogUi.Field(body, "Сума, грн", new TextBox { Text = supplier.Debt.ToString("0.00") });
            var method = DialogUi.Field(body, "Спосіб оплати", new ComboBox { ItemsSource = new[] { "Готівка з каси", "Безготівково" }, SelectedIndex = 0 });
            var comment = DialogUi.Field(body, "Коментар", new TextBox());
            DialogUi.Buttons(this, body, "Оплатити", () =>
            {
                // Null means the text could not be read as an amount.
                decimal? value = DialogUi.Amount(amount.Text);
                if (value == null || value <= 0) throw new InvalidOperationException("Вкажіть суму оплати більшу за нуль.");
                // The 0.004 margin accepts amounts that round to the debt. With a debt of 100.00,
                // 100.004 passes and becomes 100.00, while 100.005 is rejected.
                if (value > supplier.Debt + 0.004m) throw new InvalidOperationException("Сума більша за борг постачальнику (" + supplier.Debt.ToString("N2") + " грн).");
                // Midpoints round away from zero, so 10.125 becomes 10.13.
                Amount = Math.Round(value.Value, 2, MidpointRounding.AwayFromZero);
                // Only the first item maps to Cash; any other choice is stored as Other.
                PaymentMethod = method.SelectedIndex == 0 ? "Cash" : "Other";
                Comment = (comment.Text ?? string.Empty).Trim();
                return true;
            });
            Loaded += (_, __) => { amount.Focus(); amount.SelectAll(); };
        }
    }
}
