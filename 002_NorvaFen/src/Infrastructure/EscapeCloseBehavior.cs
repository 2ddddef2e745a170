/*
 * Makes Escape close any secondary window, using one class-wide preview key handler registered
 * once by `Initialize`. An open ComboBox drop-down takes priority: it is closed and the window
 * stays open. Windows whose exact type is in `ConfirmBeforeCloseTypes` first show a Yes/No warning
 * that defaults to No. The main and login windows are never closed this way.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Views;
using System.Windows.Input;

namespace NorvaFen.Infrastructure
{
    internal static class EscapeCloseBehavior
    {
        private static bool _initialized;

        /// <summary>
        /// Membership is checked with `GetType()`, so it matches these exact types only, not types
        /// derived from them.
        /// </summary>
        private static readonly HashSet<System.Type> ConfirmBeforeCloseTypes = new HashSet<System.Type>
        {
            typeof(PurchaseSessionItemWindow),
            typeof(ProductEditWindow),
            typeof(CustomerEditWindow),
            typeof(PurchaseEditWindow),
            typeof(CategoryNameWindow),
            typeof(DebtAdjustmentWindow),
            typeof(DebtSalePaymentWindow),
            typeof(DiscountWindow),
            typeof(PaymentWindow),
            typeof(ReturnPaymentWindow),
            typeof(CashAmountWindow),
            typeof(SaleReturnWindow),
            typeof(WriteOffWindow)
        };

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            // `handledEventsToo` is true, so Escape still reaches this handler after a control has
            // already marked it handled.
            EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnWindowPreviewKeyDown), true);
        }

        private static void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            Window window = sender as Window;
            if (window == null || window is MainWindow || window is LoginWindow) return;

            // The owning ComboBox is found when focus is on the ComboBox itself, on one of its
            // items, or on a part of its template such as its editable text box.
            DependencyObject focused = Keyboard.FocusedElement as DependencyObject;
            ComboBox dropDown = focused as ComboBox;
            if (dropDown == null && focused is ComboBoxItem)
                dropDown = ItemsControl.ItemsControlFromItemContainer(focused) as ComboBox;
            if (dropDown == null && focused is FrameworkElement)
                dropDown = ((FrameworkElement)focused).TemplatedParent as ComboBox;
            if (dropDown != null && dropDown.IsDropDownOpen)
            {
                dropDown.IsDropDownOpen = false;
                e.Handled = true;
                return;
            }

            // Any answer other than Yes, including closing the message box, cancels both the close
            // and further Escape handling.
            if (ConfirmBeforeCloseTypes.Contains(window.GetType()) &&
                MessageBox.Show(window, "Ви впевнені?\n\nНезбережені дані буде втрачено.", "NorvaFen",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                e.Handled = true;
                return;
            }

            // The key is consumed before closing so no other handler in the window acts on the
            // same Escape.
            e.Handled = true;
            window.Close();
        }
    }
}
