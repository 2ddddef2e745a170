/*
 * Lets Ctrl+Enter press the default button of any dialog window. `Initialize` registers one
 * class-wide preview key handler for every Window, including events already marked handled. The
 * handler searches the window's visual tree for an enabled, visible button marked as default, then
 * raises its Click event and consumes the key. The main, login and retail message box windows are
 * left alone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Views;
using System.Windows.Input;
using System.Windows.Media;

namespace NorvaFen.Infrastructure
{
    internal static class DialogKeyboardBehavior
    {
        /// <summary>
        /// Guards against a second registration, which would make one key press run the handler
        /// twice.
        /// </summary>
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnWindowPreviewKeyDown), true);
        }

        private static void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Return) return;
            // Only Enter with Control held continues; other modifiers held together with Control
            // are allowed.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
            Window window = sender as Window;
            if (window == null || window is MainWindow || window is LoginWindow || window is RetailMessageBoxWindow) return;
            // The search is depth-first, so the first matching default button in tree order wins.
            Button button = FindVisualChildren<Button>(window).FirstOrDefault(x => x.IsDefault && x.IsEnabled && x.IsVisible);
            if (button == null) return;
            e.Handled = true;
            // Raises the routed Click event directly, so the button's Click handlers run without a
            // real mouse press.
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, button));
        }

        /// <summary>
        /// Lazily yields descendants in pre-order, with each parent before its own children. A null
        /// root yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) yield break;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                T match = child as T;
                if (match != null) yield return match;
                foreach (T nested in FindVisualChildren<T>(child)) yield return nested;
            }
        }
    }
}
