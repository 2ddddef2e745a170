/*
 * Shows a dialog for editing a draft supplier order: a searchable, editable grid of lines, an
 * expected date, a comment and a running total. The constructor checks the edit permission and the
 * draft status, copies the order's items into SupplierOrderEditLine rows, and wires every row and
 * the collection to recompute the summary. Search filters a collection view over those rows. Add,
 * remove, search and save each commit any pending grid edit first and stop if that fails. Save
 * hands the rows, date and comment to ReplenishmentRepository.SaveOrderDraft and closes the dialog
 * with a true result only if that call returns without throwing.
 */
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace NorvaFen.Views
{
    public sealed class SupplierOrderEditWindow : Window
    {
        private readonly User _user;
        private readonly SupplierOrder _order;
        private readonly ICollectionView _view;
        private readonly TextBox _search = ReplenishmentUi.Input("");
        private readonly TextBox _comment = ReplenishmentUi.Input("");
        private readonly DatePicker _date = new DatePicker { MinHeight = 30, Height = 30, Padding = new Thickness(0), Width = 125 };
        public ObservableCollection<SupplierOrderEditLine> Rows { get; }
        public DataGrid ItemsGrid { get; }
        public TextBlock SummaryText { get; } = ModernWorkspaceUi.Text("", 12, true, "TextBrush");

        public SupplierOrderEditWindow(SupplierOrder order, User user)
        {
            // The permission demand runs before the null and status checks, so it applies even
            // when the order is null.
            PermissionService.Demand(user, "purchases.edit", "редагувати чернетку замовлення");
            // Only orders whose Status is exactly the string Draft are accepted; a null order
            // raises the same exception.
            if (order == null || order.Status != "Draft") throw new InvalidOperationException("Оберіть чернетку замовлення.");
            _user = user; _order = order;
            // Rows are detached copies: grid edits change these line objects and never touch
            // order.Items directly.
            Rows = new ObservableCollection<SupplierOrderEditLine>(order.Items.Select(x => new SupplierOrderEditLine
            {
                ProductId = x.ProductId, InternalCode = x.InternalCode, ProductName = x.ProductName,
                UnitName = x.UnitName, SupplierCode = x.SupplierCode, Quantity = x.OrderedQuantity, UnitCost = x.UnitCost
            }));
            // Rows loaded from the order are subscribed here; rows added later are subscribed in
            // AddProduct instead.
            foreach (var row in Rows) row.PropertyChanged += (s,e) => Summary();
            Rows.CollectionChanged += (s,e) => Summary();
            _view = CollectionViewSource.GetDefaultView(Rows);
            // Name, internal code and supplier code are joined with spaces into one string, and
            // the search text is matched against it, so a single query can hit any of the three.
            _view.Filter = x => { var r = (SupplierOrderEditLine)x; return SearchTextMatcher.NormalizedContains(r.ProductName + " " + r.InternalCode + " " + r.SupplierCode, _search.Text); };
            ItemsGrid = ReplenishmentUi.Table("SupplierOrderDraftEdit_" + user.Id, "Код", "InternalCode", "75", "Товар", "ProductName", "*", "Од.", "UnitName", "50", "Кількість", "Quantity|N3", "95", "Ціна", "UnitCost|N4", "100", "Сума", "Total|N2", "100", "Код постачальника", "SupplierCode", "135");
            // Column 1 is the product name column with star width, kept readable when the window
            // is narrow.
            ItemsGrid.Columns[1].MinWidth = 180;
            SupplierOrderWindowUi.Editable(ItemsGrid, "Quantity", "UnitCost", "SupplierCode");
            ItemsGrid.ItemsSource = _view;
            _search.ToolTip = "Пошук назви, коду або коду постачальника без залежності від регістру";
            // Pending edits are committed before Refresh, because WPF does not allow refreshing a
            // view during an edit transaction; if the commit fails, the filter is left unchanged.
            _search.TextChanged += (s,e) => { if (SupplierOrderWindowUi.Commit(ItemsGrid)) _view.Refresh(); };
            _comment.Text = order.Comment ?? "";
            _comment.MaxLength = 2000;
            _date.SelectedDate = order.ExpectedDate;
            ModernCompactUi.Date(_date);
            Loaded += (s,e) => ModernCompactUi.Date(_date);
            var fields = new Grid();
            fields.ColumnDefinitions.Add(new ColumnDefinition());
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fields.Children.Add(_search);
            var productButtons = new StackPanel { Orientation = Orientation.Horizontal };
            var addButton = ReplenishmentUi.Button("Додати товар", AddProduct, false);
            // Adding is disabled without the products.view permission; removing has no separate
            // check.
            addButton.IsEnabled = PermissionService.Has(user, "products.view");
            productButtons.Children.Add(addButton);
            productButtons.Children.Add(ReplenishmentUi.Button("Прибрати", Remove, false));
            Grid.SetColumn(productButtons, 1); fields.Children.Add(productButtons);
            var meta = new Grid { Margin = new Thickness(0,4,0,0) };
            meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            meta.ColumnDefinitions.Add(new ColumnDefinition());
            meta.Children.Add(ModernWorkspaceUi.Text("Очікується", 12, false, "TextBrush"));
            Grid.SetColumn(_date,1); meta.Children.Add(_date);
            var commentLabel=ModernWorkspaceUi.Text("Коментар", 12, false, "TextBrush");
            commentLabel.Margin=new Thickness(8,0,4,0); Grid.SetColumn(commentLabel,2); meta.Children.Add(commentLabel);
            Grid.SetColumn(_comment,3); meta.Children.Add(_comment);
            Grid.SetRow(meta,1); Grid.SetColumnSpan(meta,2); fields.Children.Add(meta);
            var commands = new StackPanel { Orientation = Orientation.Horizontal };
            commands.Children.Add(ReplenishmentUi.Button("Скасувати", () => { DialogResult = false; }, false));
            commands.Children.Add(ReplenishmentUi.Button("Зберегти чернетку", Save, true));
            var footer = SupplierOrderWindowUi.Footer(SummaryText, commands);
            SupplierOrderWindowUi.Root(this, "Редагування " + order.Number,
                order.Number + " · " + order.SupplierName + " · " + order.WarehouseName +
                ". Чернетка не змінює склад, борги чи ціни карток.", fields, ItemsGrid, footer);
            Summary();
        }
        /// <summary>
        /// The total sums every row, including rows hidden by the search filter; for example, line
        /// totals 10.50 and 4.25 show as 14.75.
        /// </summary>
        private void Summary() { SummaryText.Text = "Позицій у чернетці: " + Rows.Count + " · усього " + Rows.Sum(x => x.Total).ToString("N2") + " грн (включно з прихованими)"; }
        private void AddProduct()
        {
            if (!SupplierOrderWindowUi.Commit(ItemsGrid)) return;
            // The picker is owned by this window so it opens modal over it.
            var picker = new ProductPickerWindow(null, null, false, null) { Owner = this };
            if (picker.ShowDialog() != true || picker.SelectedProduct == null) return;
            Product product = picker.SelectedProduct;
            // A product can appear only once per draft, matched by ProductId; a duplicate pick is
            // refused with a message.
            if (Rows.Any(x=>x.ProductId==product.Id)) { MessageBox.Show(this,"Цей товар уже є в чернетці. Змініть його кількість.","Товар у списку",MessageBoxButton.OK,MessageBoxImage.Information); return; }
            // A new line starts at quantity 1 with the product's purchase price and no supplier
            // code.
            var line = new SupplierOrderEditLine { ProductId=product.Id, InternalCode=product.InternalCode, ProductName=product.Name, UnitName=product.UnitName, Quantity=1, UnitCost=product.PurchasePrice };
            // Clearing the search makes the new line visible even if the current filter would hide
            // it; that clear also triggers the commit-and-refresh handler.
            line.PropertyChanged += (s,e)=>Summary(); Rows.Add(line); _search.Clear();
            ItemsGrid.SelectedItem=line; ItemsGrid.ScrollIntoView(line);
        }
        private void Remove()
        {
            if(!SupplierOrderWindowUi.Commit(ItemsGrid))return;
            var row=ItemsGrid.SelectedItem as SupplierOrderEditLine; if(row==null)return;
            // No is the default answer, so pressing Enter does not remove the line.
            if(MessageBox.Show(this,"Прибрати «"+row.ProductName+"» із цієї чернетки? Сам товар не видаляється.","Підтвердження",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes)Rows.Remove(row);
        }
        private void Save()
        {
            try
            {
                if (!SupplierOrderWindowUi.Commit(ItemsGrid)) return;
                // All rows are passed, including filtered-out ones, along with the order's Id and
                // Revision.
                new ReplenishmentRepository().SaveOrderDraft(_order.Id, _order.Revision, Rows, _date.SelectedDate, _comment.Text, _user);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Errors from the commit or the repository are shown here, and the dialog stays
                // open with the edits intact.
                ReplenishmentUi.Error(this, ex);
            }
        }
    }
}
