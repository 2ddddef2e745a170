using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// The super-admin's list of users: add or edit a user's login, name, role, PIN, activity and
    /// permissions. A blank PIN keeps an existing user's PIN.
    /// </summary>
    public sealed class UsersWindow : Window
    {
        /// <summary>
        /// A user whose RoleCode is not listed here is shown as Cashier, and Save then stores
        /// Cashier.
        /// </summary>
        private static readonly string[] Roles = { "Admin", "Cashier", "Guest" };
        private readonly User _actor;
        private readonly DataGrid _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, MinHeight = 200 };
        private readonly TextBox _login = new TextBox(), _name = new TextBox();
        private readonly PasswordBox _pin = new PasswordBox();
        /// <summary>
        /// Index 1 is Cashier, the default for a new user.
        /// </summary>
        private readonly ComboBox _role = new ComboBox { ItemsSource = Roles, SelectedIndex = 1 };
        private readonly CheckBox _active = new CheckBox { Content = "Активний", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
        private readonly ListBox _permissions = new ListBox { Height = 180 };
        private User _editing;

        public UsersWindow(User actor)
        {
            // The constructor throws unless the actor is a super-admin, so the window cannot be
            // built for anyone else.
            if (actor == null || !actor.IsSuperAdmin) throw new UnauthorizedAccessException("Керувати користувачами може лише головний адміністратор.");
            _actor = actor;
            Title = "Користувачі"; Width = 820; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            _grid.Columns.Add(new DataGridTextColumn { Header = "Логін", Binding = new Binding("Login"), Width = 120 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Ім’я", Binding = new Binding("DisplayName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Роль", Binding = new Binding("RoleCode"), Width = 90 });
            _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Активний", Binding = new Binding("IsActive"), Width = 80 });
            // Replacing ItemsSource clears the selection, which also resets the form to a new
            // user.
            _grid.SelectionChanged += (_, __) => Edit(_grid.SelectedItem as User);
            foreach (string key in PermissionKeys.All) _permissions.Items.Add(new CheckBox { Content = key, Tag = key });
            // Role changes preset permissions only for a new user. Admin gets every key, and any
            // other role gets the guest set. An existing user's checks are never overwritten by a
            // role change.
            _role.SelectionChanged += (_, __) => { if (_editing == null) Check(_role.SelectedItem as string == "Admin" ? PermissionKeys.AllKeys() : PermissionKeys.GuestPermissions()); };
            var form = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            DialogUi.Field(form, "Логін *", _login); DialogUi.Field(form, "Ім’я *", _name); DialogUi.Field(form, "Роль", _role);
            DialogUi.Field(form, "PIN (4–12 цифр; порожньо — без змін)", _pin); form.Children.Add(_active);
            DialogUi.Field(form, "Права", _permissions);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var add = new Button { Content = "Новий", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
            var save = new Button { Content = "Зберегти", MinWidth = 110 };
            // Clearing the selection already calls Edit(null) through SelectionChanged; the
            // explicit call covers the case where nothing was selected.
            add.Click += (_, __) => { _grid.SelectedItem = null; Edit(null); };
            save.Click += (_, __) => Save();
            buttons.Children.Add(add); buttons.Children.Add(save); form.Children.Add(buttons);
            var root = new Grid { Margin = new Thickness(12) };
            root.ColumnDefinitions.Add(new ColumnDefinition()); root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            Grid.SetColumn(form, 1); root.Children.Add(_grid); root.Children.Add(form);
            Content = root;
            // The form opens empty, ready for a new user.
            _grid.ItemsSource = new UserRepository().GetAll();
            Edit(null);
        }

        private void Check(System.Collections.Generic.ISet<string> keys)
        {
            foreach (CheckBox box in _permissions.Items) box.IsChecked = keys.Contains((string)box.Tag);
        }

        private void Edit(User user)
        {
            // This is set first so the role handler, fired by the next lines, sees whether a new
            // user is being edited.
            _editing = user;
            // The stored PIN is never shown; the box always starts empty.
            _login.Text = user?.Login ?? string.Empty; _name.Text = user?.DisplayName ?? string.Empty; _pin.Clear();
            _role.SelectedItem = user != null && Roles.Contains(user.RoleCode) ? user.RoleCode : "Cashier";
            _active.IsChecked = user?.IsActive ?? true;
            Check(user?.Permissions ?? PermissionKeys.GuestPermissions());
        }

        private void Save()
        {
            try
            {
                string pin = _pin.Password ?? string.Empty;
                if (string.IsNullOrWhiteSpace(_login.Text) || string.IsNullOrWhiteSpace(_name.Text)) throw new InvalidOperationException("Вкажіть логін та ім’я.");
                // A PIN is required for a new user and checked for an existing one only when
                // typed. It must be 4–12 characters, each accepted by char.IsDigit.
                if ((_editing == null || pin.Length > 0) && (pin.Length < 4 || pin.Length > 12 || !pin.All(char.IsDigit))) throw new InvalidOperationException("PIN — від 4 до 12 цифр.");
                // The selected row's object is changed in place before the repository call. It
                // keeps the new values even if the save throws.
                var user = _editing ?? new User();
                user.Login = _login.Text.Trim(); user.DisplayName = _name.Text.Trim(); user.RoleCode = (string)_role.SelectedItem; user.IsActive = _active.IsChecked == true;
                var permissions = _permissions.Items.Cast<CheckBox>().Where(x => x.IsChecked == true).Select(x => (string)x.Tag).ToList();
                // A blank PIN is passed as null, which keeps an existing user's PIN. Only checked
                // permissions are sent.
                new UserRepository().Save(user, pin.Length == 0 ? null : pin, permissions, _actor.Id);
                // Reloading clears the selection and resets the form for the next new user.
                _grid.ItemsSource = new UserRepository().GetAll();
                Edit(null);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }
}
