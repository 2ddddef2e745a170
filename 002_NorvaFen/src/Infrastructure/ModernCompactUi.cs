/*
 * Restyles existing WPF controls in place into a denser layout, setting smaller fonts, minimum
 * heights and padding for buttons, inputs, date pickers and card tiles. The card methods cast
 * directly into a fixed child tree. A card of a different shape therefore throws an invalid cast
 * or index error. SingleLine is shared by both card methods to trim text and expose the full text
 * as a tooltip.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace NorvaFen.Infrastructure
{
    internal static class ModernCompactUi
    {
        public static void Buttons(params Button[] buttons)
        {
            foreach (Button button in buttons)
            {
                button.MinHeight = 28; button.Padding = new Thickness(6, 2, 6, 2);
                button.FontSize = 12; button.Margin = new Thickness(0, 0, 4, 0);
            }
        }

        public static void Input(TextBox input)
        {
            // A Height of NaN restores automatic height, so MinHeight 30 applies instead of any
            // fixed height set earlier.
            input.MinHeight = 30; input.Height = double.NaN; input.FontSize = 13;
            input.Padding = new Thickness(6, 2, 6, 2); input.VerticalContentAlignment = VerticalAlignment.Center;
        }

        // Keeps a text line on one row; the full text is shown as a tooltip.
        public static void SingleLine(TextBlock text)
        {
            text.TextWrapping = TextWrapping.NoWrap; text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.SetBinding(FrameworkElement.ToolTipProperty,
                new Binding("Text") { Source = text });
        }

        public static void Date(DatePicker picker)
        {
            // ApplyTemplate builds the template parts so FindName can locate PART_Button and
            // PART_TextBox. Either part, if absent, is skipped.
            picker.ApplyTemplate();
            if (picker.Template == null) return;
            if (picker.Template.FindName("PART_Button", picker) is Button button)
            { button.MinHeight = 0; button.Height = 22; button.Padding = new Thickness(0);
              button.Margin = new Thickness(2, 0, 0, 0); button.VerticalAlignment = VerticalAlignment.Center; }
            if (picker.Template.FindName("PART_TextBox", picker) is TextBox text)
            { text.FontSize = 12; text.Padding = new Thickness(3, 2, 3, 2); text.MinHeight = 0; text.Height = double.NaN; }
        }

        public static void ProductCard(Border card)
        {
            card.MinWidth = 0; card.MinHeight = 0; card.Padding = new Thickness(6, 4, 6, 4); card.Margin = new Thickness(0, 0, 4, 4);
            Grid grid = (Grid)card.Child;
            grid.ColumnDefinitions[0].Width = new GridLength(20);
            Border iconHost = (Border)grid.Children[0];
            iconHost.Width = 18; iconHost.Height = 22;
            StackPanel details = (StackPanel)grid.Children[1];
            details.Margin = new Thickness(3, 0, 0, 0);
            foreach (TextBlock line in details.Children.OfType<TextBlock>())
            {
                SingleLine(line);
                // Lines whose Name ends in KpiText stay prominent at 16, and the rest drop to 11.
                line.FontSize = line.Name.EndsWith("KpiText", StringComparison.Ordinal) ? 16 : 11;
                line.Margin = new Thickness(0);
            }
            // The third child, when there is one, is hidden to save height.
            if (details.Children.Count > 2) details.Children[2].Visibility = Visibility.Collapsed;
        }

        public static void CustomerCard(Border card)
        {
            StackPanel content = (StackPanel)card.Child;
            TextBlock[] lines = content.Children.OfType<TextBlock>().ToArray();
            // Clearing detaches the two text blocks from the old panel, because WPF refuses to add
            // an element that still has a parent. Any further children are dropped.
            content.Children.Clear();
            DockPanel line = new DockPanel();
            lines[1].FontSize = 14; lines[1].Margin = new Thickness(6, 0, 0, 0);
            // The docked right element must be added first, so lines[0] fills the remaining width
            // and trims there.
            DockPanel.SetDock(lines[1], Dock.Right); line.Children.Add(lines[1]);
            lines[0].FontSize = 11; SingleLine(lines[0]); line.Children.Add(lines[0]);
            card.Child = line;
            card.MinWidth = 0; card.MinHeight = 0; card.Padding = new Thickness(6, 2, 6, 2); card.Margin = new Thickness(0, 0, 4, 0);
        }
    }
}
