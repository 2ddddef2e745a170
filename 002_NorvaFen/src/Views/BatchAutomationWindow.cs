/*
 * Builds a dialog in code for the database-wide automatic batch switch and the FEFO rules of one
 * product and warehouse row. DirectorAccess.Demand is called with the acting user before any
 * control is built. Saving passes the global flag, the rule from RuleToSave, both product flags
 * and the typed reason to BatchFlowRepository.ConfigureSnapshot. DialogResult is set to true only
 * if that call returns without an exception.
 */
using System;
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public sealed class BatchAutomationWindow : Window
    {
        private readonly BatchGroup _group;
        private readonly System.Windows.Controls.CheckBox _enabled;
        private readonly System.Windows.Controls.CheckBox _control;
        private readonly System.Windows.Controls.CheckBox _unknown;
        /// <summary>
        /// Recomputed from the current checkbox states on every read, so a caller reading it after
        /// the dialog closes gets the values as they were left.
        /// </summary>
        internal BatchGroup RuleToSave => BatchFlowRepository.RuleChanges(_group, _control.IsChecked == true, _unknown.IsChecked == true);

        public BatchAutomationWindow(User actor, BatchSnapshot snapshot, BatchGroup group)
        {
            DirectorAccess.Demand(actor);
            _group = group;
            var stack = new System.Windows.Controls.StackPanel { Margin = new Thickness(12) };
            stack.Children.Add(ModernWorkspaceUi.Text("Автоматичний партійний облік", 19.0, true, "TextBrush"));
            _enabled = PayrollUi.Check("Увімкнути автооблік партій у цій базі", snapshot.AutomationEnabled);
            stack.Children.Add(_enabled);
            stack.Children.Add(ModernWorkspaceUi.Text("Початково вимкнено. Після ввімкнення нові проведені закупівлі створюють партії з конкретних рядків; термін невідомий до фізичної перевірки. Старі поставки не перетворюються на партії заднім числом. Загальний перемикач не змінює збережені правила товарів; його можна вимкнути й коли потрібна звірка.", 12.0, false, "TextBrush"));
            // With a null group the null-conditional compare gives false, so both product boxes
            // start unchecked.
            _control = PayrollUi.Check("Контролювати продаж цього товару за FEFO", group?.FlowControlled == true);
            _unknown = PayrollUi.Check("Дозволити невідомий термін для цього товару", group?.AllowUnknown == true);
            stack.Children.Add(ModernWorkspaceUi.Text(group == null ? "Для налаштування товару оберіть рядок у реєстрі." : group.ProductName + " · " + group.WarehouseName, 14.0, true, "TextBrush"));
            // This chained assignment gives both product checkboxes the same enabled state, which
            // is false when there is no group to configure.
            _control.IsEnabled = _unknown.IsEnabled = group != null;
            stack.Children.Add(_control);
            stack.Children.Add(_unknown);
            stack.Children.Add(ModernWorkspaceUi.Text("Контроль діє тільки на цей товар і склад, коли автооблік та модуль увімкнені. Перед ввімкненням потрібна актуальна звірка та повний розподіл залишку. Найближчий відомий непрострочений термін використовується першим, невідомий — останнім і лише за дозволом. Прострочені партії не використовуються. Нестача придатної кількості блокує весь чек, без списань, оплати й фіскалізації.", 12.0, false, "TextBrush"));
            stack.Children.Add(ModernWorkspaceUi.Text("Інвентаризація, переміщення або ручна зміна потребують нової фізичної звірки. Автооблік не змінює метод собівартості та не визначає, яку упаковку фактично взяв продавець.", 12.0, false, "TextBrush"));
            var reason = ReplenishmentUi.Input(""); ReplenishmentUi.Field(stack, "Причина зміни налаштувань *", reason);
            var panel = new System.Windows.Controls.WrapPanel();
            panel.Children.Add(ModuleHelp.Button(this, "batch-expiry"));
            panel.Children.Add(ReplenishmentUi.Button("Скасувати", () => DialogResult = false, false));
            panel.Children.Add(ReplenishmentUi.Button("Зберегти", () =>
            {
                // snapshot.AutomationEnabled is passed next to the new checkbox value as the value
                // the dialog opened with. On an exception DialogResult stays unset, so the window
                // remains open and the exception goes to ReplenishmentUi.Error.
                try { BatchFlowRepository.ConfigureSnapshot(actor, _enabled.IsChecked == true, RuleToSave, _control.IsChecked == true, _unknown.IsChecked == true, reason.Text, snapshot.AutomationEnabled); DialogResult = true; }
                catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
            }, true));
            stack.Children.Add(panel);
            // PayrollUi.Dialog receives the stack wrapped by ModernWorkspaceUi.Scroll, with a size
            // of 720 by 610.
            PayrollUi.Dialog(this, "Автооблік партій", ModernWorkspaceUi.Scroll(stack), 720, 610);
        }
    }
}
