/*
 * Three payroll screens share PayrollRepository, and each creates its own instance. The
 * calculation window collects an employee, a date range, manual time figures and a reason into a
 * PayrollInput and asks the repository for a preview. Only a preview from the latest successful
 * calculation can be saved, because every edit to any input discards it. The withdrawal window
 * loads the actor's own preview for one register and withdraws an amount the user confirms. The
 * settings view toggles the shared self-payment permission and hosts the employee rules editor.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public sealed class PayrollCalculationWindow : Window
    {
        private readonly User _actor;
        private readonly PayrollRepository _repo = new PayrollRepository();
        private readonly ComboBox _employee = new ComboBox { DisplayMemberPath = "DisplayName", SelectedValuePath = "Id", MinHeight = 28 };
        private readonly DatePicker _from = new DatePicker(); private readonly DatePicker _to = new DatePicker();
        private readonly CheckBox _manual = PayrollUi.Check("Ручне уточнення часу", false);
        /// <summary>
        /// Holds the six number boxes, keyed by the English key in each item pair; N reads them by
        /// that key.
        /// </summary>
        private readonly Dictionary<string, TextBox> _values = new Dictionary<string, TextBox>();
        private readonly TextBox _reason = ReplenishmentUi.Input("");
        private readonly ContentControl _result = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top };
        private readonly Button _save;
        /// <summary>
        /// Null means there is nothing to save. Only a successful Calculate sets it, and Invalidate
        /// clears it.
        /// </summary>
        private PayrollPreview? _preview;
        /// <summary>
        /// Replaced after each successful preview, so repeated saves of one preview pass the same
        /// value to SavePreview, and a recalculation passes a new one.
        /// </summary>
        private Guid _operation = Guid.NewGuid();
        public PayrollCalculationWindow(User actor, DateTime from, DateTime to, long? employee = null)
        {
            // The access demand runs before the repository is queried or any control is filled.
            DirectorAccess.Demand(actor); _actor = actor;
            var g = new Grid { Margin = new Thickness(10) };
            foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) g.RowDefinitions.Add(new RowDefinition { Height = height });
            var form = new StackPanel();
            // With no employee argument, the actor's own Id is preselected.
            _employee.ItemsSource = _repo.Employees(actor); _employee.SelectedValue = employee ?? actor.Id;
            ReplenishmentUi.Field(form, "Працівник", _employee);
            var dates = new Grid(); dates.ColumnDefinitions.Add(new ColumnDefinition()); dates.ColumnDefinitions.Add(new ColumnDefinition());
            _from.SelectedDate = from.Date; _to.SelectedDate = to.Date; dates.Children.Add(TransferUi.Label("Від", _from)); var dto = TransferUi.Label("До", _to); Grid.SetColumn(dto, 1); dates.Children.Add(dto); form.Children.Add(dates);
            // A confirmed rule change makes the current preview stale, so it is discarded. Id
            // throws when no employee is selected, and the catch shows that message.
            form.Children.Add(ReplenishmentUi.Button("Налаштувати умови працівника", () => { try { if (new PayrollRuleWindow(_actor, _repo.GetRule(_actor, Id())) { Owner = this }.ShowDialog() == true) Invalidate(); } catch (Exception ex) { ReplenishmentUi.Error(this, ex); } }));
            form.Children.Add(_manual);
            var values = new Grid(); values.ColumnDefinitions.Add(new ColumnDefinition()); values.ColumnDefinitions.Add(new ColumnDefinition());
            var left = new StackPanel(); var right = new StackPanel(); values.Children.Add(left); Grid.SetColumn(right, 1); values.Children.Add(right);
            // Each value is a pair of visible label and dictionary key. Every box starts at "0",
            // and any text change invalidates the preview.
            foreach (var item in new[] { new[] { "Днів", "Days" }, new[] { "Годин", "Hours" }, new[] { "Початків змін", "Shifts" }, new[] { "Премія, грн", "Bonus" }, new[] { "Утримання, грн", "Deduction" }, new[] { "Аванс, грн", "Advance" } })
            { var text = ReplenishmentUi.Input("0"); _values.Add(item[1], text); ReplenishmentUi.Field(_values.Count <= 3 ? left : right, item[0], text); text.TextChanged += (_, __) => Invalidate(); }
            form.Children.Add(values); ReplenishmentUi.Field(form, "Причина уточнення *", _reason);
            // The scrolled result area sits in row 1, the star-sized row, so it takes the space
            // left between the form and the buttons.
            g.Children.Add(form); Grid.SetRow(_result, 1); g.Children.Add(ModernWorkspaceUi.Scroll(_result)); Grid.SetRow(g.Children[g.Children.Count - 1], 1);
            var buttons = new WrapPanel(); buttons.Children.Add(ReplenishmentUi.Button("Розрахувати", Calculate, true));
            // Saving stays disabled until Calculate succeeds.
            _save = ReplenishmentUi.Button("Зафіксувати розрахунок", Save); _save.IsEnabled = false; buttons.Children.Add(_save);
            buttons.Children.Add(ReplenishmentUi.Button("Закрити", Close)); Grid.SetRow(buttons, 2); g.Children.Add(buttons);
            _employee.SelectionChanged += (_, __) => Invalidate(); _from.SelectedDateChanged += (_, __) => Invalidate(); _to.SelectedDateChanged += (_, __) => Invalidate();
            _reason.TextChanged += (_, __) => Invalidate(); _manual.Checked += (_, __) => Invalidate(); _manual.Unchecked += (_, __) => Invalidate();
            // The first calculation runs on Loaded, so the window opens showing a preview instead
            // of the "parameters changed" text.
            PayrollUi.Dialog(this, "Розрахунок зарплатні", g, 820, 720); Loaded += (_, __) => { ModernCompactUi.Date(_from); ModernCompactUi.Date(_to); Calculate(); };
        }
        /// <summary>
        /// SelectedValue must be a boxed long. Anything else, including no selection, throws with a
        /// user-facing message that callers catch.
        /// </summary>
        private long Id() => _employee.SelectedValue is long id ? id : throw new InvalidOperationException("Оберіть працівника.");
        /// <summary>
        /// The null check matters because _save is assigned late in the constructor, after the
        /// value boxes already have their handlers.
        /// </summary>
        private void Invalidate() { _preview = null; if (_save != null) _save.IsEnabled = false; _result.Content = ModernWorkspaceUi.Text("Параметри змінено. Натисніть «Розрахувати».", 12, false, "TextBrush"); }
        /// <summary>
        /// The key is also passed to the parser, so a parse error can name the field.
        /// </summary>
        private decimal N(string key) => ReplenishmentUi.Number(_values[key].Text, key);
        private void Calculate()
        {
            try
            {
                // The end date is inclusive in the picker but exclusive in the query. Choosing 1
                // to 31 gives a range ending at midnight after the 31st. A missing date throws
                // before the repository is called.
                var input = new PayrollInput { EmployeeId = Id(), Range = new AnalyticsQuery { Period = "Custom", FromLocal = (_from.SelectedDate ?? throw new InvalidOperationException("Оберіть початок.")).Date, ToLocalExclusive = (_to.SelectedDate ?? throw new InvalidOperationException("Оберіть кінець.")).Date.AddDays(1), AsOfLocal = DateTime.Now }, ManualTime = _manual.IsChecked == true, Days = N("Days"), Hours = N("Hours"), Shifts = N("Shifts"), Bonus = N("Bonus"), Deduction = N("Deduction"), Advance = N("Advance"), Reason = _reason.Text };
                _preview = _repo.Preview(_actor, input); _operation = Guid.NewGuid();
                var panel = new StackPanel(); panel.Children.Add(PayrollUi.Summary(_preview));
                // The spec is read in triples of header, bound property (optionally followed by
                // '|' and a format) and column width.
                var daily = ReplenishmentUi.Table("PayrollDaily", new[] { "День", "DayDisplay", "100", "Продажі", "Sales|N2", "130", "Повернення", "Returns|N2", "130", "Оборот для бонусу", "Turnover|N2", "160", "Бонус", "StepBonus|N2", "110" });
                daily.ItemsSource = _preview.Facts.Daily; daily.MinHeight = 140; daily.MaxHeight = 240; panel.Children.Add(daily); _result.Content = panel; _save.IsEnabled = true;
            }
            catch (Exception ex) { Invalidate(); ReplenishmentUi.Error(this, ex); }
        }
        private void Save()
        {
            try
            {
                // A missing preview is ignored silently. The button is disabled in that state
                // anyway.
                if (_preview == null) return;
                if (!PayrollUi.Confirm(this, "Зафіксувати розрахунок " + _preview.Employee + " на " + _preview.Payable.ToString("N2") + " грн? Це зберігає документ, але не вилучає гроші з каси.")) return;
                // Setting DialogResult closes the dialog and reports success to the caller.
                _repo.SavePreview(_actor, _preview, _operation); DialogResult = true;
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
    }
    public sealed class PayrollWithdrawalWindow : Window
    {
        private readonly User _actor; private readonly long _register; private readonly PayrollRepository _repo = new PayrollRepository();
        private readonly TextBox _amount = ReplenishmentUi.Input(""); private readonly TextBox _reason = ReplenishmentUi.Input("");
        private readonly ContentControl _summary = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top };
        /// <summary>
        /// The operation id is fixed for the window's lifetime, so every withdrawal attempt from
        /// one window carries the same id. _busy blocks re-entry while a withdrawal is running.
        /// </summary>
        private readonly Guid _operation = Guid.NewGuid(); private PayrollPreview? _preview; private bool _busy;
        public PayrollWithdrawalWindow(User actor, long register) { _actor = actor; _register = register;
            var g = new Grid { Margin = new Thickness(12) }; g.RowDefinitions.Add(new RowDefinition()); g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.Children.Add(ModernWorkspaceUi.Scroll(_summary));
            var form = new StackPanel(); ReplenishmentUi.Field(form, "Вилучити, грн", _amount); ReplenishmentUi.Field(form, "Причина коригування *", _reason);
            form.Children.Add(ModernWorkspaceUi.Text("Причина обов'язкова, якщо сума відрізняється від розрахованої. Виплата за сьогодні — один раз для цього профілю, до закриття власної зміни.", 11, false, "TextBrush"));
            Grid.SetRow(form, 1); g.Children.Add(form);
            // A failed refresh drops the preview, so Pay refuses until a refresh succeeds.
            var buttons = new WrapPanel(); buttons.Children.Add(ReplenishmentUi.Button("Оновити розрахунок", () => { try { Load(); } catch (Exception ex) { _preview = null; _summary.Content = ModernWorkspaceUi.Text("Розрахунок недоступний. Перевірте дозвіл та власну зміну, потім оновіть.", 12, false, "TextBrush"); ReplenishmentUi.Error(this, ex); } })); buttons.Children.Add(ReplenishmentUi.Button("Скасувати", () => DialogResult = false));
            buttons.Children.Add(ReplenishmentUi.Button("Розрахувати та вилучити зарплатню", Pay, true)); Grid.SetRow(buttons, 2); g.Children.Add(buttons);
            // The constructor calls Load without a try, so a failure there reaches the code that
            // creates the window.
            PayrollUi.Dialog(this, "Виплата власної зарплатні з каси", g, 720, 540); Load();
        }
        /// <summary>
        /// Each reload puts the calculated payable back into the amount box and clears the reason,
        /// so a previous adjustment never carries over.
        /// </summary>
        private void Load() { _preview = _repo.PreviewOwn(_actor, _register); _summary.Content = PayrollUi.Summary(_preview); _amount.Text = _preview.Payable.ToString("0.00"); _reason.Text = ""; }
        private void Pay() { if (_busy) return;
            if (_preview == null) { ReplenishmentUi.Error(this, new InvalidOperationException("Оновіть розрахунок перед виплатою.")); return; }
            // A reason is required only when the amount differs from the calculation. With 650.00
            // payable, typing 600 needs a reason, and typing 650 does not. _busy is set only after
            // confirmation and is cleared in finally, even on failure.
            try { var amount = ReplenishmentUi.Number(_amount.Text, "Сума"); if (amount != _preview.Payable && string.IsNullOrWhiteSpace(_reason.Text)) throw new InvalidOperationException("Укажіть обов'язкову причину зміни суми."); if (!PayrollUi.Confirm(this, "Вилучити з каси " + amount.ToString("N2") + " грн як вашу зарплатню за сьогодні?\nРозраховано: " + _preview.Payable.ToString("N2") + " грн" + (string.IsNullOrWhiteSpace(_reason.Text) ? "" : "\nПричина: " + _reason.Text) + "\nКасовий залишок зменшиться; розрахунок та виплата будуть зафіксовані разом.")) return; _busy = true; _repo.WithdrawOwn(_actor, _register, _preview, amount, _reason.Text, _operation); DialogResult = true; }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); } finally { _busy = false; } }
    }
    public sealed class PayrollPolicySettingsView : System.Windows.Controls.UserControl
    {
        public PayrollPolicySettingsView(User actor)
        {
            // Access is demanded before the repository is created or read.
            DirectorAccess.Demand(actor); var repo = new PayrollRepository();
            var panel = new StackPanel { Margin = new Thickness(8) }; panel.Children.Add(ModernWorkspaceUi.Text("Зарплатня продавців", 22, true, "TextBrush"));
            // The checkbox starts from the stored permission, not from a default.
            var allow = PayrollUi.Check("Дозволити продавцю самостійно розраховувати та брати зарплатню в кінці робочого дня", repo.SelfPaymentEnabled(actor));
            // The label text is moved into a wrapping TextBlock so the long sentence fits the
            // panel width.
            allow.Content = new System.Windows.Controls.TextBlock { Text = Convert.ToString(allow.Content), TextWrapping = TextWrapping.Wrap }; panel.Children.Add(allow);
            panel.Children.Add(ModernWorkspaceUi.Text("За замовчуванням вимкнено. Дозвіл спільний для цієї бази, діє одразу. Потрібні ввімкнений модуль «Кабінет директора та мережа», право вилучення коштів, налаштовані умови зарплатні та власна відкрита касова зміна. Продавець бачить тільки свій розрахунок, не Кабінет директора. Коригування суми потребує причини; повторна виплата за один день заборонена.", 12, false, "TextBrush"));
            var status = ModernWorkspaceUi.Text("", 12, false, "TextBrush");
            // The checkbox state is written only when this button is pressed. Toggling the box
            // alone saves nothing.
            panel.Children.Add(ReplenishmentUi.Button("Зберегти дозвіл", () => { try { repo.SetSelfPaymentEnabled(actor, allow.IsChecked == true); status.Text = "Збережено. Перезапуск не потрібен."; } catch (Exception ex) { ReplenishmentUi.Error(this, ex); } }, true));
            panel.Children.Add(status);
            // The employee rules editor is embedded under the permission controls for the same
            // actor.
            panel.Children.Add(new PayrollEmployeeRulesView(actor));
            panel.Children.Add(ModernWorkspaceUi.Text("Готовий шаблон магазину: 500 грн за відпрацьований день + 50 грн при обороті магазину 5000 грн і за кожну наступну повну тисячу. Ставку, поріг, крок та джерело обороту можна змінити. Умови також доступні в кабінеті директора; це спільні дані, не друга копія налаштувань.", 12, false, "TextBrush"));
            Content = panel;
        }
    }
}
