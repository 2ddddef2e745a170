using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>
    /// Picks an active customer by name or phone; with creditOnly only customers allowed to buy
    /// on credit are offered.
    /// </summary>
    public sealed class CustomerPickerWindow : Window
    {
        private readonly List<Customer> _all;
        private readonly ListBox _list = new ListBox { DisplayMemberPath = "Name", MinHeight = 260 };

        public Customer SelectedCustomer { get; private set; }

        public CustomerPickerWindow(User user, bool creditOnly)
        {
            // Customers are loaded once, and only active ones are kept. With creditOnly, only
            // those allowed to buy on credit remain.
            _all = new CustomerRepository().GetAll(false).Where(x => x.IsActive && (!creditOnly || x.CreditAllowed)).ToList();
            var body = DialogUi.Body(this, "Вибір клієнта", 440);
            var search = DialogUi.Field(body, "Пошук за ім’ям або телефоном", new TextBox());
            body.Children.Add(_list);
            // Name and phone are joined with a space so one query can match either. The filter
            // always starts from the full loaded list.
            search.TextChanged += (_, __) => _list.ItemsSource = _all.Where(x => SearchTextMatcher.NormalizedContains(x.Name + " " + x.Phone, search.Text)).ToList();
            _list.ItemsSource = _all;
            // Setting DialogResult closes the modal window with the double-clicked customer.
            _list.MouseDoubleClick += (_, __) => { if (_list.SelectedItem != null) { SelectedCustomer = (Customer)_list.SelectedItem; DialogResult = true; } };
            DialogUi.Buttons(this, body, "Вибрати", () =>
            {
                // Saving with nothing selected throws, so the window stays open.
                SelectedCustomer = _list.SelectedItem as Customer ?? throw new InvalidOperationException("Виберіть клієнта у списку.");
                return true;
            });
            Loaded += (_, __) => search.Focus();
        }
    }
}
