/*
 * Four modal dialogs used by the sales screen collect input and expose it through read-only
 * properties. They cover a discount percent, the payments and change of a sale, the lines and
 * quantities of a return, and the split of a refund. Each builds its layout with DialogUi.Body,
 * DialogUi.Field and DialogUi.Buttons. Each confirm callback either throws
 * InvalidOperationException with a localized message or returns true. Callers read Percent,
 * Payments, Change or Items after ShowDialog returns true; until a confirm succeeds these hold
 * zero or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>A discount in percent, for the selected cart line or for every line of the cart.</summary>
    public sealed class DiscountWindow : Window
    {
        private readonly TextBox _percent;

        /// <summary>
        /// Set only by the confirm callback, rounded to two decimals away from zero, so 12.345
        /// entered becomes 12.35; stays 0 when the dialog is cancelled.
        /// </summary>
        public decimal Percent { get; private set; }

        public DiscountWindow(string target, decimal current)
        {
            var body = DialogUi.Body(this, LocalizationService.T("Знижка"), 360);
            body.Children.Add(new TextBlock { Text = target, TextWrapping = TextWrapping.Wrap });
            // The "0.##" format drops trailing zeros, so a current 15.50 shows as 15.5.
            _percent = DialogUi.Field(body, LocalizationService.T("Знижка, %"), new TextBox { Text = current.ToString("0.##") });
            body.Children.Add(new TextBlock { Text = LocalizationService.T("Ціна не опуститься нижче мінімальної; краща акція замінює ручну знижку."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            DialogUi.Buttons(this, body, LocalizationService.T("Застосувати"), () =>
            {
                decimal? value = DialogUi.Amount(_percent.Text);
                // DialogUi.Amount yields null for text it cannot read as an amount. Both bounds
                // are inclusive, so 0, which clears the discount, and 100 are both accepted.
                if (value == null || value < 0 || value > 100) throw new InvalidOperationException(LocalizationService.T("Вкажіть знижку від 0 до 100%."));
                Percent = Math.Round(value.Value, 2, MidpointRounding.AwayFromZero);
                return true;
            });
            Loaded += (_, __) => { _percent.Focus(); _percent.SelectAll(); };
        }
    }

    /// <summary>The payment of a receipt: cash handed over, card and debt to the customer, with the change.</summary>
    public sealed class PaymentWindow : Window
    {
        private readonly TextBox _cash, _card, _debt;
        private readonly TextBlock _change = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) };

        /// <summary>
        /// Replaced by every Build that succeeds, including those run on each keystroke. The
        /// confirm callback builds once more, so the result always matches the final text of the
        /// boxes.
        /// </summary>
        public List<Payment> Payments { get; private set; } = new List<Payment>();
        public decimal Change { get; private set; }

        public PaymentWindow(decimal total, bool debtAllowed)
        {
            var body = DialogUi.Body(this, LocalizationService.T("Оплата"), 380);
            body.Children.Add(new TextBlock { Text = LocalizationService.T("До сплати") + ": " + total.ToString("N2") + " грн", FontSize = 20, FontWeight = FontWeights.SemiBold });
            // Cash starts at the full total, so a plain cash sale needs no typing.
            _cash = DialogUi.Field(body, LocalizationService.T("Готівка отримано, грн"), new TextBox { Text = total.ToString("0.00") });
            _card = DialogUi.Field(body, LocalizationService.T("Картка, грн"), new TextBox { Text = "0" });
            // When disabled the box keeps its text "0", so Build still parses it and passes zero
            // debt.
            _debt = DialogUi.Field(body, LocalizationService.T("В борг клієнту, грн"), new TextBox { Text = "0", IsEnabled = debtAllowed });
            if (!debtAllowed) body.Children.Add(new TextBlock { Text = LocalizationService.T("Для продажу в борг спочатку оберіть клієнта."), Margin = new Thickness(0, 2, 0, 0) });
            body.Children.Add(_change);
            // Recomputes the split on every edit of any of the three boxes. The text block shows
            // either the change or the message from a parse failure or from
            // SalesCheckoutService.Payments, so the cashier sees the problem before confirming.
            TextChangedEventHandler refresh = (_, __) =>
            {
                try { Build(total); _change.Text = LocalizationService.T("Решта") + ": " + Change.ToString("N2") + " грн"; }
                catch (Exception ex) { _change.Text = ex.Message; }
            };
            _cash.TextChanged += refresh; _card.TextChanged += refresh; _debt.TextChanged += refresh;
            // Called once by hand so the change line is filled before the first edit.
            refresh(null, null);
            DialogUi.Buttons(this, body, LocalizationService.T("Провести"), () => { Build(total); return true; });
            Loaded += (_, __) => { _cash.Focus(); _cash.SelectAll(); };
        }

        private void Build(decimal total)
        {
            decimal? cash = DialogUi.Amount(_cash.Text), card = DialogUi.Amount(_card.Text), debt = DialogUi.Amount(_debt.Text);
            if (cash == null || card == null || debt == null) throw new InvalidOperationException(LocalizationService.T("Вкажіть суми числом, наприклад 150,00."));
            // The arguments go in card, debt, cash order. SalesCheckoutService.Payments produces
            // the payment list and the change, and an exception from it stops the confirmation.
            Payments = SalesCheckoutService.Payments(total, card.Value, debt.Value, cash.Value, out decimal change);
            Change = change;
        }
    }

    /// <summary>The sold lines of a receipt that may still be returned, with the quantity to return on each.</summary>
    public sealed class SaleReturnWindow : Window
    {
        /// <summary>
        /// The same list the grid displays, so cell edits write Quantity straight into these
        /// objects.
        /// </summary>
        private readonly List<SaleReturnItem> _items;
        private readonly TextBlock _total = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) };

        public List<SaleReturnItem> Items { get; private set; } = new List<SaleReturnItem>();

        public SaleReturnWindow(Sale sale, List<SaleReturnItem> items)
        {
            _items = items;
            var body = DialogUi.Body(this, LocalizationService.T("Повернення") + " · " + sale.Number, 640);
            body.Children.Add(new TextBlock { Text = LocalizationService.T("Змініть кількість до повернення; 0 — рядок не повертається."), TextWrapping = TextWrapping.Wrap });
            var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, MinHeight = 220, MaxHeight = 420, Margin = new Thickness(0, 6, 0, 0), ItemsSource = items };
            grid.Columns.Add(new DataGridTextColumn { Header = LocalizationService.T("Товар"), Binding = new Binding("ProductName"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = LocalizationService.T("Продано"), Binding = new Binding("SoldQuantity") { StringFormat = "0.###" }, IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = LocalizationService.T("Доступно"), Binding = new Binding("AvailableToReturn") { StringFormat = "0.###" }, IsReadOnly = true });
            // With LostFocus, Quantity is written when the cell edit is committed, not on each
            // keystroke; all the other columns are read-only.
            grid.Columns.Add(new DataGridTextColumn { Header = LocalizationService.T("Повернути"), Binding = new Binding("Quantity") { StringFormat = "0.###", UpdateSourceTrigger = UpdateSourceTrigger.LostFocus } });
            grid.Columns.Add(new DataGridTextColumn { Header = LocalizationService.T("Сума"), Binding = new Binding("LineTotal") { StringFormat = "N2" }, IsReadOnly = true });
            // CellEditEnding fires before the edited value reaches Quantity, so Refresh is posted
            // to the dispatcher to run after the commit. Items.Refresh then redraws the recomputed
            // LineTotal values.
            grid.CellEditEnding += (_, __) => Dispatcher.BeginInvoke(new Action(() => { Refresh(); grid.Items.Refresh(); }));
            body.Children.Add(grid);
            body.Children.Add(_total);
            Refresh();
            DialogUi.Buttons(this, body, LocalizationService.T("Далі"), () =>
            {
                // Commits a cell still in edit mode, so a quantity typed just before pressing Next
                // is counted.
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                Refresh();
                // One row above its available quantity blocks the whole return; such a row is
                // never silently skipped.
                if (_items.Any(x => x.Quantity < 0 || x.Quantity > x.AvailableToReturn)) throw new InvalidOperationException(LocalizationService.T("Кількість повернення більша за доступну."));
                // Only lines with a positive quantity are returned; rows left at 0 are dropped.
                Items = _items.Where(x => x.Quantity > 0).ToList();
                if (Items.Count == 0) throw new InvalidOperationException(LocalizationService.T("Вкажіть кількість для повернення."));
                return true;
            });
        }

        private void Refresh()
        {
            // A line gets ReturnRepository.Share only when its quantity lies in (0, available];
            // otherwise it gets 0. With 2 available, entering 3 shows 0 for that row, and the
            // confirm callback then rejects the return.
            foreach (SaleReturnItem item in _items) item.LineTotal = item.Quantity > 0 && item.Quantity <= item.AvailableToReturn ? ReturnRepository.Share(item, item.Quantity) : 0m;
            _total.Text = LocalizationService.T("До повернення") + ": " + _items.Sum(x => x.LineTotal).ToString("N2") + " грн";
        }
    }

    /// <summary>How the refund is paid: cash from the till, to the card, or off the customer's debt for this receipt.</summary>
    public sealed class ReturnPaymentWindow : Window
    {
        private readonly TextBox _cash, _card, _debt;

        public List<ReturnPayment> Payments { get; private set; } = new List<ReturnPayment>();

        /// <summary>
        /// total is the refund to split. debtLimit is the receipt's unpaid debt, and a value of 0
        /// or less disables the debt box.
        /// </summary>
        public ReturnPaymentWindow(decimal total, decimal debtLimit)
        {
            var body = DialogUi.Body(this, LocalizationService.T("Виплата за поверненням"), 380);
            body.Children.Add(new TextBlock { Text = LocalizationService.T("До повернення") + ": " + total.ToString("N2") + " грн", FontSize = 20, FontWeight = FontWeights.SemiBold });
            _cash = DialogUi.Field(body, LocalizationService.T("Готівкою з каси, грн"), new TextBox { Text = total.ToString("0.00") });
            _card = DialogUi.Field(body, LocalizationService.T("На картку, грн"), new TextBox { Text = "0" });
            _debt = DialogUi.Field(body, LocalizationService.T("Зменшити борг за цим чеком, грн"), new TextBox { Text = "0", IsEnabled = debtLimit > 0 });
            if (debtLimit > 0) body.Children.Add(new TextBlock { Text = LocalizationService.T("Неоплачений борг чека") + ": " + debtLimit.ToString("N2") + " грн" });
            DialogUi.Buttons(this, body, LocalizationService.T("Провести повернення"), () =>
            {
                decimal? cash = DialogUi.Amount(_cash.Text), card = DialogUi.Amount(_card.Text), debt = DialogUi.Amount(_debt.Text);
                if (cash == null || card == null || debt == null || cash < 0 || card < 0 || debt < 0) throw new InvalidOperationException(LocalizationService.T("Вкажіть невід'ємні суми числом."));
                // Both sides are rounded to two decimals before comparing. For a total of 150.00,
                // cash 100 plus card 50 passes, while cash 100 plus card 49.99 fails with the
                // expected sum in the message.
                if (Math.Round(cash.Value + card.Value + debt.Value, 2) != Math.Round(total, 2)) throw new InvalidOperationException(LocalizationService.T("Сума виплат не дорівнює сумі повернення") + ": " + total.ToString("N2"));
                // Zero amounts are dropped, so the example above yields a Cash 100 and a Card 50
                // entry and no Debt entry.
                Payments = new[] { new ReturnPayment { PaymentType = "Cash", Amount = cash.Value }, new ReturnPayment { PaymentType = "Card", Amount = card.Value }, new ReturnPayment { PaymentType = "Debt", Amount = debt.Value } }
                    .Where(x => x.Amount > 0).ToList();
                return true;
            });
            Loaded += (_, __) => { _cash.Focus(); _cash.SelectAll(); };
        }
    }
}
