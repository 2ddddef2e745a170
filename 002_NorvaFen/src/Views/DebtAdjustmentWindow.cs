using System;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Writes a customer's debt off without money, up to the debt, with a reason. It is no
    /// payment: deferred receipts of those sales are not released.
    /// </summary>
    public sealed class DebtAdjustmentWindow : Window
    {
        public DebtAdjustmentWindow(User user, Customer customer)
        {
            PermissionService.Demand(user, "customers.edit", "списання боргу");
            decimal debt = new CustomerRepository().GetDebt(customer.Id);
            var body = DialogUi.Body(this, "Коригування боргу");
            body.Children.Add(new TextBlock { Text = customer.Name + " · борг " + debt.ToString("N2") + " грн", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            var amount = DialogUi.Field(body, "Списати, грн", new TextBox { Text = debt.ToString("0.00") });
            var reason = DialogUi.Field(body, "Причина *", new TextBox());
            DialogUi.Buttons(this, body, "Списати борг", () =>
            {
                decimal? value = DialogUi.Amount(amount.Text);
                if (value == null) throw new InvalidOperationException("Вкажіть суму числом.");
                new CustomerRepository().WriteOffDebt(customer.Id, value.Value, (reason.Text ?? string.Empty).Trim(), user.Id);
                return true;
            });
            Loaded += (_, __) => { amount.Focus(); amount.SelectAll(); };
        }
    }
}
