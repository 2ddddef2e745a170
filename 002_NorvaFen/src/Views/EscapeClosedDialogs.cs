using System.Windows;

namespace NorvaFen.Views
{
    // The dialogs EscapeCloseBehavior lists by type so that Escape closes them. No screen of
    // this program opens them; they stand here in their plainest form, a titled dialog window.

    public sealed class PurchaseSessionItemWindow : Window { public PurchaseSessionItemWindow() { Title = "Рядок закупівлі"; } }

    public sealed class CustomerEditWindow : Window { public CustomerEditWindow() { Title = "Клієнт"; } }

    public sealed class CategoryNameWindow : Window { public CategoryNameWindow() { Title = "Категорія"; } }

    public sealed class DebtAdjustmentWindow : Window { public DebtAdjustmentWindow() { Title = "Коригування боргу"; } }

    public sealed class DebtSalePaymentWindow : Window { public DebtSalePaymentWindow() { Title = "Погашення боргу"; } }

    public sealed class WriteOffWindow : Window { public WriteOffWindow() { Title = "Списання"; } }
}
