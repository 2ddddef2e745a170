using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace NorvaFen.Views
{
    /// <summary>
    /// The small building blocks the modern workspaces are made of: texts, buttons, surfaces,
    /// scrolling, label/value fields, tables and tabs, coloured by the appearance brushes.
    /// </summary>
    public static class ModernWorkspaceUi
    {
        public static Brush Brush(string key)
        {
            return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
        }

        public static TextBlock Text(string text, double size = 13, bool bold = false, string brushKey = "TextBrush")
        {
            return new TextBlock { Text = text ?? string.Empty, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Brush(brushKey), TextWrapping = TextWrapping.Wrap };
        }

        public static Button Button(string caption, Action click, bool primary = false)
        {
            var button = new Button { Content = caption, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 6) };
            if (primary)
            {
                button.Background = Brush("AccentBrush");
                button.Foreground = Brush("AccentTextBrush");
            }
            button.Click += (sender, args) => click?.Invoke();
            return button;
        }

        public static Border Surface(UIElement child, double padding = 8)
        {
            return new Border { Child = child, Padding = new Thickness(padding), Margin = new Thickness(0, 0, 0, 8), Background = Brush("PanelBrush"), BorderBrush = Brush("BorderBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
        }

        public static ScrollViewer Scroll(UIElement content)
        {
            return new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        }

        /// <summary>A muted label above its value, added to the panel.</summary>
        public static void Field(Panel parent, string label, string value)
        {
            var field = new StackPanel { Margin = new Thickness(0, 0, 12, 8) };
            field.Children.Add(Text(label, 11, false, "MutedBrush"));
            field.Children.Add(Text(value, 15, true));
            parent.Children.Add(field);
        }

        /// <summary>A read-only grid; columns come in threes: header, binding path (optionally "path|format"), width ("*" or pixels).</summary>
        public static DataGrid Table(params string[] columns)
        {
            var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, MinHeight = 120, Background = Brush("FieldBrush") };
            for (int i = 0; i + 2 < columns.Length; i += 3)
            {
                string[] path = columns[i + 1].Split('|');
                var binding = new Binding(path[0]);
                if (path.Length > 1) binding.StringFormat = path[1];
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = columns[i], Binding = binding,
                    Width = columns[i + 2] == "*" ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(double.Parse(columns[i + 2], System.Globalization.CultureInfo.InvariantCulture))
                });
            }
            return grid;
        }

        public static TabControl Tabs(bool stretch = false)
        {
            return new TabControl { HorizontalContentAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left, Background = Brush("BgBrush") };
        }

        public static TabItem Tab(TabControl tabs, string header, UIElement content)
        {
            var tab = new TabItem { Header = header, Content = content };
            tabs.Items.Add(tab);
            return tab;
        }
    }
}
