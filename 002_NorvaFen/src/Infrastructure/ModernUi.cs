/*
 * Builds button content from an icon-font glyph and a caption laid out side by side, with null
 * text shown as empty. Both text blocks take their Foreground from the nearest enclosing Button,
 * and ForegroundBinding supplies a new Binding for each one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace NorvaFen.Infrastructure
{
    // Small, resource-light WPF building blocks for the shared NorvaFen interface.
    internal static class ModernUi
    {
        public static object IconContent(string glyph, string caption)
        {
            // Bound to the parent button's foreground, so the icon and caption
            // follow its rest/hover/press text color.
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock icon = new TextBlock { Text = glyph ?? string.Empty,
                FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
            TextBlock label = new TextBlock { Text = caption ?? string.Empty,
                VerticalAlignment = VerticalAlignment.Center };
            icon.SetBinding(TextBlock.ForegroundProperty, ForegroundBinding());
            label.SetBinding(TextBlock.ForegroundProperty, ForegroundBinding());
            panel.Children.Add(icon); panel.Children.Add(label);
            return panel;
        }

        /// <summary>
        /// FindAncestor at level 1 targets the closest Button up the tree. Outside a Button the
        /// binding finds no source, and the default foreground applies.
        /// </summary>
        private static Binding ForegroundBinding()
        {
            return new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(
                    RelativeSourceMode.FindAncestor, typeof(Button), 1)
            };
        }
    }
}
