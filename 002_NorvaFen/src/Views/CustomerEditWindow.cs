using System;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>Adds or edits a customer (name, phone, e-mail, credit and its limit, activity) and saves it.</summary>
    public sealed class CustomerEditWindow : Window
    {
        public Customer Customer { get; }

        public CustomerEditWindow(User user, Customer customer)
        {
            // The check runs before anything is built. customers.edit is a business-write key, so
            // this also fails while writes are denied.
            PermissionService.Demand(user, "customers.edit", "редагування клієнта");
            // A null customer starts a new one with Id 0, which gives the "Новий клієнт" title.
            Customer = customer ?? new Customer();
            var body = DialogUi.Body(this, Customer.Id == 0 ? "Новий клієнт" : "Клієнт");
            var name = DialogUi.Field(body, "Ім’я *", new TextBox { Text = Customer.Name });
            var phone = DialogUi.Field(body, "Телефон", new TextBox { Text = Customer.Phone });
            var email = DialogUi.Field(body, "Ел. пошта", new TextBox { Text = Customer.Email });
            var credit = new CheckBox { Content = "Дозволено купувати в борг", IsChecked = Customer.CreditAllowed, Margin = new Thickness(0, 8, 0, 0) };
            body.Children.Add(credit);
            var limit = DialogUi.Field(body, "Ліміт боргу, грн", new TextBox { Text = Customer.CreditLimit.ToString("0.00") });
            var active = new CheckBox { Content = "Активний", IsChecked = Customer.IsActive, Margin = new Thickness(0, 8, 0, 0) };
            body.Children.Add(active);
            DialogUi.Buttons(this, body, "Зберегти", () =>
            {
                decimal? creditLimit = DialogUi.Amount(limit.Text);
                // The limit is parsed before any field is assigned, so a bad limit leaves the
                // customer unchanged.
                if (creditLimit == null) throw new InvalidOperationException("Вкажіть ліміт боргу числом.");
                // The caller's object is edited in place, so if Save then throws, it still holds
                // the edited values.
                Customer.Name = (name.Text ?? string.Empty).Trim(); Customer.Phone = (phone.Text ?? string.Empty).Trim(); Customer.Email = (email.Text ?? string.Empty).Trim();
                // The limit is stored even when credit is switched off.
                Customer.CreditAllowed = credit.IsChecked == true; Customer.CreditLimit = creditLimit.Value; Customer.IsActive = active.IsChecked == true;
                new CustomerRepository().Save(Customer, user.Id);
                return true;
            });
            Loaded += (_, __) => name.Focus();
        }
    }
}
