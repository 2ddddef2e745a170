/*
 * Shared layout and editing helpers for the supplier order dialogs. Root sizes and centres the
 * window and stacks a subtitle, a fields area, the grid and a footer in four rows, giving the grid
 * the only star row. Editable turns chosen text columns into two-way editors, with decimal
 * conversion on every column except SupplierCode. Commit pushes a pending cell edit and then the
 * row edit, so callers can act on up-to-date row objects.
 */
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace NorvaFen.Views
{
    internal static class SupplierOrderWindowUi
    {
        public static Grid Root(Window window, string title, string description, FrameworkElement fields,
            DataGrid grid, FrameworkElement footer)
        {
            window.Title = title;
            // The minimum size keeps the fields and footer usable when the window is resized.
            window.Width = 1040; window.Height = 610; window.MinWidth = 700; window.MinHeight = 410;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var root = new Grid { Margin = new Thickness(10) };
            for (int i = 0; i < 2; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Row 2 is star-sized, so the grid absorbs all spare height while the other rows size
            // to their content.
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var subtitle = ModernWorkspaceUi.Text(description, 13, true, "TextBrush");
            ModernCompactUi.SingleLine(subtitle);
            subtitle.ToolTip = description;
            subtitle.Margin = new Thickness(0, 0, 0, 5);
            root.Children.Add(subtitle);
            fields.Margin = new Thickness(0, 0, 0, 5);
            Grid.SetRow(fields, 1); root.Children.Add(fields);
            Grid.SetRow(grid, 2); root.Children.Add(grid);
            footer.Margin = new Thickness(0, 5, 0, 0);
            Grid.SetRow(footer, 3); root.Children.Add(footer);
            window.Content = root;
            // Fitting runs after Content is set, so it works with the finished layout.
            ReplenishmentUi.FitDialog(window);
            return root;
        }

        public static void Editable(DataGrid grid, params string[] keys)
        {
            grid.IsReadOnly = false;
            foreach (var column in grid.Columns.OfType<DataGridTextColumn>())
            {
                var binding = column.Binding as Binding;
                // A column is editable only if its binding path is one of the keys; a column
                // without a Binding gets a null path, stays read-only and is skipped before the
                // binding is touched.
                column.IsReadOnly = !keys.Contains(binding?.Path.Path);
                if (column.IsReadOnly) continue;
                binding.Mode = BindingMode.TwoWay;
                // LostFocus defers writes to the source until the cell loses focus or is
                // committed, so Commit can push them.
                binding.UpdateSourceTrigger = UpdateSourceTrigger.LostFocus;
                // Every editable column except SupplierCode is parsed as a decimal, which here
                // means Quantity and UnitCost.
                if (binding.Path.Path != "SupplierCode")
                    binding.Converter = new FlexibleDecimalConverter();
                var editor = new Style(typeof(TextBox));
                editor.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 30d));
                editor.Setters.Add(new Setter(Control.FontSizeProperty, 13d));
                editor.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(3, 0, 3, 0)));
                column.EditingElementStyle = editor;
            }
        }

        public static bool Commit(DataGrid grid)
        {
            // The && short-circuits: if the cell edit cannot be committed, the row commit is
            // skipped and false is returned.
            return grid.CommitEdit(DataGridEditingUnit.Cell, true) &&
                grid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        public static DockPanel Footer(TextBlock summary, Panel commands)
        {
            var panel = new DockPanel { LastChildFill = true };
            // Commands are docked right and added first, so that with LastChildFill the summary
            // text takes the remaining width on the left.
            DockPanel.SetDock(commands, Dock.Right);
            panel.Children.Add(commands);
            ModernCompactUi.SingleLine(summary);
            summary.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(summary);
            return panel;
        }
    }
}
