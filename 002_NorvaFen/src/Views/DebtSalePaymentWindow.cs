using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Takes a payment against one of a customer's debt sales: the open debts are listed, the
    /// amount is at most the chosen one's remainder. Cash goes into the open shift of register 1.
    /// </summary>
    public sealed class DebtSalePaymentWindow : Window
    {
        /// <summary>The sales this payment paid off in full, whose receipts are now queued.</summary>
        public List<long> ReleasedSales { get; private set; } = new List<long>();

        public DebtSalePaymentWindow(User user, Customer customer)
        {
            // customers.edit is a business-write key, so paying off debt is refused while writes
            // are denied.
            PermissionService.Demand(user, "customers.edit", "погашення боргу");
            // customer must not be null, since its Id is read here.
            List<DebtPaymentAllocation> debts = new MiniT400DebtRepository().GetOutstanding(customer.Id);
            var body = DialogUi.Body(this, "Погашення боргу", 520);
            // The header total is the sum of remainders when the window opens and is not
            // refreshed.
            body.Children.Add(new TextBlock { Text = customer.Name + " · борг " + debts.Sum(x => x.Remaining).ToString("N2") + " грн", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // Each debt is paired with its text. DisplayMemberPath shows Value, and Key carries
            // the debt.
            var list = DialogUi.Field(body, "Продаж у борг", new ListBox { ItemsSource = debts.Select(x => new KeyValuePair<DebtPaymentAllocation, string>(x,
                x.CreatedAt.ToString("dd.MM.yyyy") + " · " + (string.IsNullOrWhiteSpace(x.Document) ? x.Kind : x.Document) + " · залишок " + x.Remaining.ToString("N2") + " грн"
                + (x.DueDate.HasValue ? " · до " + x.DueDate.Value.ToString("dd.MM.yyyy") : string.Empty))).ToList(), DisplayMemberPath = "Value" });
            list.MinHeight = 160;
            var amount = DialogUi.Field(body, "Сума, грн", new TextBox());
            var method = DialogUi.Field(body, "Спосіб оплати", new ComboBox { ItemsSource = new[] { "Готівка", "Картка" }, SelectedIndex = 0 });
            var comment = DialogUi.Field(body, "Коментар", new TextBox());
            // Choosing a debt overwrites the amount with that sale's full remainder.
            list.SelectionChanged += (_, __) => { if (list.SelectedItem is KeyValuePair<DebtPaymentAllocation, string> row) amount.Text = row.Key.Remaining.ToString("0.00"); };
            // The first debt is preselected so the amount is filled in. With no debts the list
            // stays empty and saving throws.
            if (debts.Count > 0) list.SelectedIndex = 0;
            DialogUi.Buttons(this, body, "Погасити", () =>
            {
                if (!(list.SelectedItem is KeyValuePair<DebtPaymentAllocation, string> row)) throw new InvalidOperationException("Виберіть продаж у борг.");
                decimal? value = DialogUi.Amount(amount.Text);
                if (value == null || value <= 0) throw new InvalidOperationException("Вкажіть суму оплати більшу за нуль.");
                // The amount is limited to this sale's remainder. With 350.00 left, 400 is
                // refused, and 100 leaves 250.00.
                if (value > row.Key.Remaining) throw new InvalidOperationException("Сума більша за залишок боргу цього продажу (" + row.Key.Remaining.ToString("N2") + " грн).");
                // Index 0, "Готівка", maps to Cash and anything else to Card, so this depends on
                // the order of the method list.
                ReleasedSales = new CustomerRepository().RecordDebtSalePayment(customer.Id, row.Key.CreditTransactionId, value.Value, method.SelectedIndex == 0 ? "Cash" : "Card",
                    (comment.Text ?? string.Empty).Trim(), user.Id);
                return true;
            });
            Loaded += (_, __) => { amount.Focus(); amount.SelectAll(); };
        }
    }
}
