/*
 * Runs a product import from a Client-Shop Firebird database in steps. Opening the database fills
 * the table list, picking a table fills the five column combos, and confirming builds a mapping
 * and calls the import service. Every step reuses the path, user and password fields, so they must
 * stay filled throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.ClientShopImport;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Imports the catalogue and stock from a Client-Shop database: open the database, pick the
    /// products table and its columns, import.
    /// </summary>
    public sealed class ClientShopImportWindow : Window
    {
        private readonly ClientShopImportService _service = new ClientShopImportService();
        /// <summary>
        /// Prefilled with the Firebird administrator login.
        /// </summary>
        private readonly TextBox _path = new TextBox(), _user = new TextBox { Text = "SYSDBA" };
        private readonly PasswordBox _password = new PasswordBox();
        private readonly ComboBox _table = new ComboBox();
        /// <summary>
        /// Five combos whose order matches the captions array: code, name, retail price, barcode,
        /// stock.
        /// </summary>
        private readonly ComboBox[] _columns = Enumerable.Range(0, 5).Select(_ => new ComboBox()).ToArray();
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        public ClientShopImportWindow(User user)
        {
            // A null user is refused. A super admin passes even when Has refuses because business
            // writes are blocked.
            if (!PermissionService.Has(user, "migration.clientshop") && user?.IsSuperAdmin != true) throw new UnauthorizedAccessException("Немає права на імпорт із Client-Shop.");
            var body = DialogUi.Body(this, "Імпорт із Client-Shop", 520);
            DialogUi.Field(body, "База Client-Shop (.fdb / .gdb)", _path);
            var browse = new Button { Content = "Вибрати файл…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
            // Opens in the app's Client-Shop import folder and copies the chosen path into the
            // path box.
            browse.Click += (_, __) => { var d = new OpenFileDialog { Filter = "Firebird (*.fdb;*.gdb)|*.fdb;*.gdb|Усі файли (*.*)|*.*", InitialDirectory = AppPaths.ClientShopImportDirectory }; if (d.ShowDialog(this) == true) _path.Text = d.FileName; };
            body.Children.Add(browse);
            DialogUi.Field(body, "Користувач Firebird", _user);
            DialogUi.Field(body, "Пароль", _password);
            var open = new Button { Content = "Відкрити базу", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
            // Connection errors show as a warning through Run rather than escaping the handler.
            open.Click += (_, __) => Run(() => _table.ItemsSource = _service.ListTables(_path.Text, _user.Text, _password.Password));
            body.Children.Add(open);
            DialogUi.Field(body, "Таблиця товарів", _table);
            _table.SelectionChanged += (_, __) => Run(() =>
            {
                // Does nothing while no table is selected.
                if (!(_table.SelectedItem is string table)) return;
                // A leading empty entry lets optional columns be left blank. Every table change
                // reloads all five combos with that table's columns.
                var names = new List<string> { string.Empty }.Concat(_service.ListColumns(_path.Text, _user.Text, _password.Password, table)).ToList();
                foreach (var box in _columns) box.ItemsSource = names;
            });
            string[] captions = { "Стовпець коду *", "Стовпець назви *", "Стовпець роздрібної ціни", "Стовпець штрихкоду", "Стовпець залишку" };
            for (int i = 0; i < _columns.Length; i++) DialogUi.Field(body, captions[i], _columns[i]);
            body.Children.Add(_status);
            DialogUi.Buttons(this, body, "Імпортувати", () =>
            {
                // No is the default answer; declining returns false without importing.
                if (MessageBox.Show(this, "Товари з таким самим кодом буде оновлено, нові — створено, а залишок складу 1 встановлено як у Client-Shop. Перед змінами буде створено PRE_IMPORT backup. Продовжити?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return false;
                // An unselected combo yields null, and the blank entry yields an empty string; the
                // service receives either as given.
                var mapping = new ClientShopImportMapping
                {
                    Table = _table.SelectedItem as string, CodeColumn = _columns[0].SelectedItem as string, NameColumn = _columns[1].SelectedItem as string,
                    PriceColumn = _columns[2].SelectedItem as string, BarcodeColumn = _columns[3].SelectedItem as string, StockColumn = _columns[4].SelectedItem as string
                };
                // The Progress writes each status message into the status text block. The import
                // itself runs on this thread.
                var result = _service.Import(_path.Text, mapping, user.Id, _user.Text, _password.Password, new Progress<string>(x => _status.Text = x));
                // Reports the read, created, updated and skipped counts and the path of the
                // pre-import backup.
                MessageBox.Show(this, "Прочитано: " + result.Read + "\nСтворено: " + result.Created + "\nОновлено: " + result.Updated + "\nПропущено: " + result.Skipped + "\n\nPRE_IMPORT backup:\n" + result.BackupFilePath, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            });
        }

        /// <summary>
        /// Shows any exception as a warning, so the event handlers above never let an error escape
        /// the window.
        /// </summary>
        private void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }
}
