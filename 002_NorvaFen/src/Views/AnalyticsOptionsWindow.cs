/*
 * A modal dialog edits a copy of an analytics query. The constructor copies the source query and
 * builds a scrollable form from it: lookup combo boxes, fixed-choice combo boxes and numeric text
 * boxes, each pre-filled from the copy. When Apply is clicked, every control is read back into the
 * copy and the day counts are checked to be whole. The query then validates itself, and only after
 * that is DialogResult set to true. Any exception is shown as a warning and keeps the dialog open.
 * Callers read Query after a true dialog result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    internal sealed class AnalyticsOptionsWindow : Window
    {
        /// <summary>
        /// Edits go to the object returned by Copy, not to the source argument. A failed Apply can
        /// leave it partly updated, so it is only meaningful after a true dialog result.
        /// </summary>
        public AnalyticsQuery Query { get; private set; }

        public AnalyticsOptionsWindow(AnalyticsQuery source)
        {
            Query = source.Copy();
            Title = "Аналітика — фільтри й налаштування";
            Width = 620; Height = 660;
            // Height is capped at the work area minus 36, but never below 320, so the window fits
            // small screens. The scroll viewer absorbs any overflow.
            MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 36);
            MaxWidth = SystemParameters.WorkArea.Width - 24;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = ModernWorkspaceUi.Brush("BgBrush");
            var root = new DockPanel { Margin = new Thickness(12) };
            Content = root;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
            // The buttons are docked and added before the scroll viewer, so DockPanel gives the
            // last child, the scroll viewer, all the remaining space.
            root.Children.Add(buttons);
            // Apply starts with an empty action. Its real handler is attached further down,
            // because that handler needs controls that are created later.
            var apply = ModernWorkspaceUi.Button("Застосувати", () => { }, true);
            buttons.Children.Add(ModernWorkspaceUi.Button("Скасувати", () => { DialogResult = false; }, false));
            buttons.Children.Add(apply);
            var panel = new StackPanel();
            root.Children.Add(ModernWorkspaceUi.Scroll(panel));
            panel.Children.Add(ModernWorkspaceUi.Text("Показники й залишки — для обраного зрізу. Категорія включає підкатегорії. Останній продаж і запас — поточні, незалежно від періоду звіту.", 12, false, "MutedBrush"));

            var repository = new AnalyticsRepository();
            // Each lookup preselects the stored id. A null id selects the first entry instead.
            var category = Lookup(panel, "Категорія", repository.Choices("Category"), Query.CategoryId);
            var warehouse = Lookup(panel, "Склад", repository.Choices("Warehouse"), Query.WarehouseId);
            var cash = Lookup(panel, "Каса продажу/повернення", repository.Choices("Cash"), Query.CashRegisterId);
            var user = Lookup(panel, "Працівник операції", repository.Choices("User"), Query.UserId);
            // ActiveFilter is turned into a string so it can match the tags "-1", "1" and "0". It
            // is parsed back to an int on Apply.
            var active = Choice(panel, "Активність", Query.ActiveFilter.ToString(), "-1", "Усі, включно з неактивними", "1", "Активні", "0", "Неактивні");
            var kind = Choice(panel, "Тип обліку", Query.ItemKind, "All", "Усі", "Weighted", "Вагові", "Other", "Невагові");
            // Options are flat key/label pairs. The key is stored in the query, and the label is
            // what is shown.
            var state = Choice(panel, "Стан товару", Query.StateFilter,
                "All", "Усі", "Critical", "Критичний залишок", "Dormant", "Залежалі", "Missing", "Немає в наявності", "Negative", "Від’ємний залишок", "Risk", "Ризик дефіциту", "Loss", "Збиткові", "LowMargin", "Низька маржа");
            var abc = Choice(panel, "Клас ABC", Query.AbcFilter, "All", "Усі", "A", "A", "B", "B", "C", "C", "—", "Без позитивного внеску");
            var basis = Choice(panel, "Основа ABC", Query.AbcBasis, "Revenue", "Чиста виручка", "Profit", "Позитивний валовий прибуток");
            var a = Number(panel, "Поріг A, %", Query.AbcA);
            var b = Number(panel, "Поріг A + B, %", Query.AbcB);
            var dormant = Number(panel, "Залежалі: без продажів, днів", Query.DormantDays);
            var demand = Number(panel, "Період спостереження попиту, днів", Query.DemandDays);
            var risk = Number(panel, "Ризик: запас менше, днів", Query.RiskDays);
            var margin = Number(panel, "Низька маржа, %", Query.LowMargin);
            panel.Children.Add(ModernWorkspaceUi.Text("ABC розраховується до пошуку й фільтра стану. Товар, що перетинає поріг, залишається у попередньому класі; однакові внески — в одному класі. Відсутність продажів не є прогнозом. Валовий прибуток не враховує оренду, зарплати та податки.", 12, false, "MutedBrush"));
            apply.Click += (s, e) =>
            {
                try
                {
                    Query.CategoryId = Id(category); Query.WarehouseId = Id(warehouse);
                    Query.CashRegisterId = Id(cash); Query.UserId = Id(user);
                    // Choice always selects some item when options exist, so the tag read here is
                    // one of the keys listed above.
                    Query.ActiveFilter = int.Parse(Key(active));
                    Query.ItemKind = Key(kind); Query.StateFilter = Key(state);
                    Query.AbcFilter = Key(abc); Query.AbcBasis = Key(basis);
                    Query.AbcA = Decimal(a); Query.AbcB = Decimal(b);
                    var days = Decimal(dormant);
                    var observed = Decimal(demand);
                    // Dormant and demand days must be whole numbers. For example, "7.5" gives 7.5
                    // ≠ 7 and throws, while "30" passes and the cast below loses nothing. RiskDays
                    // stays decimal, so fractions are allowed there.
                    if (days != Math.Truncate(days) || observed != Math.Truncate(observed))
                    {
                        throw new InvalidOperationException("Кількість днів має бути цілим числом.");
                    }

                    Query.DormantDays = (int)days;
                    Query.DemandDays = (int)observed;
                    Query.RiskDays = Decimal(risk);
                    Query.LowMargin = Decimal(margin);
                    // Validation runs after all fields are assigned. If it throws, Query keeps the
                    // new values but DialogResult is not set.
                    Query.Validate();
                    DialogResult = true;
                }
                catch (Exception error)
                { MessageBox.Show(this, error.Message, "Перевірте налаштування", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
        }

        /// <summary>
        /// Each row has a fixed 270-pixel label column, and the input stretches across the rest.
        /// </summary>
        private static void Field(Panel parent, string title, FrameworkElement input)
        {
            var row = new Grid { Margin = new Thickness(0, 5, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(ModernWorkspaceUi.Text(title, 12, false, "TextBrush"));
            input.MinHeight = 30;
            input.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(input, 1);
            row.Children.Add(input);
            parent.Children.Add(row);
        }

        private static ComboBox Lookup(Panel p, string label, List<AnalyticsChoice> values, long? id)
        {
            // SelectedValue is matched against each choice's Id. An id with no match leaves
            // nothing selected, and Id then returns null.
            var box = new ComboBox { ItemsSource = values, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = id };
            if (id == null) box.SelectedIndex = 0;
            Field(p, label, box); return box;
        }

        /// <summary>
        /// Options must come in key/label pairs, because the loop reads options[i + 1] for every
        /// even index.
        /// </summary>
        private static ComboBox Choice(Panel p, string label, string selected, params string[] options)
        {
            var box = new ComboBox();
            for (var i = 0; i < options.Length; i += 2)
            {
                var item = new ComboBoxItem { Tag = options[i], Content = options[i + 1] };
                box.Items.Add(item);
                // If a key appears more than once, the last match becomes the selection.
                if (options[i] == selected) box.SelectedItem = item;
            }
            // An unmatched stored value falls back to the first option. For example, an
            // ActiveFilter of 5 shows "-1" (all).
            if (box.SelectedIndex < 0) box.SelectedIndex = 0;
            Field(p, label, box); return box;
        }

        private static TextBox Number(Panel p, string label, decimal value)
        {
            // The format shows at most two decimals, using the current culture's separator. For
            // example, 80 becomes "80" and 2.5 becomes "2,5" or "2.5".
            var box = new TextBox { Text = value.ToString("0.##", CultureInfo.CurrentCulture) };
            ModernCompactUi.Input(box); Field(p, label, box); return box;
        }

        private static long? Id(ComboBox c) { return (c.SelectedItem as AnalyticsChoice)?.Id; }
        /// <summary>
        /// Returns the ComboBoxItem's key tag, not its visible label.
        /// </summary>
        private static string Key(ComboBox c) { return (c.SelectedItem as ComboBoxItem)?.Tag as string; }

        private static decimal Decimal(TextBox input)
        {
            decimal value;
            // First, the text is parsed in the current culture with group separators disallowed.
            // If that fails, commas are replaced by dots and the text is parsed invariantly, so
            // "1,5" becomes 1.5 in either culture. A failure throws, and the Apply handler shows
            // it as a warning.
            if (!decimal.TryParse(input.Text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)
                && !decimal.TryParse(input.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                throw new InvalidOperationException("Некоректне число: " + input.Text);
            return value;
        }
    }
}
