using System.Windows;

namespace NorvaFen.Views
{
    // The dialogs EscapeCloseBehavior lists by type so that Escape closes them. No screen of
    // this program opens them; they stand here in their plainest form, a titled dialog window.

    public sealed class DiscountWindow : Window { public DiscountWindow() { Title = "Знижка"; } }

    public sealed class PaymentWindow : Window { public PaymentWindow() { Title = "Оплата"; } }

    public sealed class ReturnPaymentWindow : Window { public ReturnPaymentWindow() { Title = "Виплата за поверненням"; } }

    public sealed class SaleReturnWindow : Window { public SaleReturnWindow() { Title = "Повернення"; } }
}
