using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>
    /// Which dashboard metrics and sections show, and in what order. Each change goes to the
    /// save callback at once; Result is the edited copy when the window closes with OK.
    /// </summary>
    public sealed class DashboardLayoutWindow : Window
    {
        private readonly Action<DashboardDisplaySettings> _save;
        private readonly ListBox _metrics = new ListBox { Height = 260 }, _sections = new ListBox { Height = 120 };

        public DashboardDisplaySettings Result { get; }

        public DashboardLayoutWindow(DashboardDisplaySettings settings, Action<DashboardDisplaySettings> save)
        {
            var serializer = new JavaScriptSerializer();
            // A serialize-and-deserialize round trip gives a separate copy, so edits never touch
            // the caller's settings object. Only properties the serializer reads and writes
            // survive.
            Result = serializer.Deserialize<DashboardDisplaySettings>(serializer.Serialize(settings ?? new DashboardDisplaySettings()));
            _save = save;
            var body = DialogUi.Body(this, "Налаштування головної", 460);
            // Each change passes Result, the copy, to the save callback.
            body.Children.Add(Editor("Показники", _metrics, ModernDashboardLayout.Metrics, () => Result.MetricOrder, v => Result.MetricOrder = v));
            body.Children.Add(Editor("Розділи", _sections, ModernDashboardLayout.Sections, () => Result.SectionOrder, v => Result.SectionOrder = v));
            DialogUi.Buttons(this, body, "Готово", () => true);
        }

        private FrameworkElement Editor(string caption, ListBox list, IReadOnlyList<DashboardBlockDefinition> allowed, Func<string> order, Action<string> setOrder)
        {
            void Fill(int selected)
            {
                list.Items.Clear();
                foreach (var block in ModernDashboardLayout.Ordered(order(), allowed))
                {
                    var box = new CheckBox { Content = block.Title, Tag = block, IsChecked = block.IsVisible(Result) };
                    // VisibilityProperty must name a public bool property of
                    // DashboardDisplaySettings, or the lookup or the assignment fails.
                    box.Click += (_, __) => { typeof(DashboardDisplaySettings).GetProperty(block.VisibilityProperty).SetValue(Result, box.IsChecked == true); _save?.Invoke(Result); };
                    list.Items.Add(box);
                }
                list.SelectedIndex = selected;
            }
            void Move(int step)
            {
                int index = list.SelectedIndex, target = index + step;
                // With nothing selected, or a move past either end, Move does nothing.
                if (index < 0 || target < 0 || target >= list.Items.Count) return;
                // The order is rebuilt from the list as shown. Moving index 2 up in a,b,c stores
                // "a,c,b".
                var ids = list.Items.Cast<CheckBox>().Select(x => ((DashboardBlockDefinition)x.Tag).Id).ToList();
                string id = ids[index]; ids.RemoveAt(index); ids.Insert(target, id);
                setOrder(string.Join(",", ids));
                _save?.Invoke(Result);
                // Rebuilding the list reselects the moved block, so repeated clicks keep moving
                // it.
                Fill(target);
            }
            // The list starts with nothing selected.
            Fill(-1);
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = caption, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
            panel.Children.Add(list);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var up = new Button { Content = "Вище", MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) }; up.Click += (_, __) => Move(-1);
            var down = new Button { Content = "Нижче", MinWidth = 80 }; down.Click += (_, __) => Move(1);
            buttons.Children.Add(up); buttons.Children.Add(down); panel.Children.Add(buttons);
            return panel;
        }
    }
}
