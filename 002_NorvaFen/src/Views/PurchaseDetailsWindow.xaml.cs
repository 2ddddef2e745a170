/*
 * Fills a read-only summary of one purchase from the object passed in, with no data loading of its
 * own.
 */
using System.Windows;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class PurchaseDetailsWindow : Window
    {
        public PurchaseDetailsWindow(Purchase purchase)
        {
            InitializeComponent();
            // purchase is dereferenced straight away, so it must not be null.
            Title = "Закупівля " + purchase.Number;
            TitleText.Text = "Закупівля " + purchase.Number;
            // A blank supplier shows as a dash, while the invoice-number and comment parts are
            // dropped when blank; the comment goes on its own line.
            InfoText.Text =
                "Дата: " + purchase.DocumentDate.ToString("dd.MM.yyyy") +
                "   •   Постачальник: " + (string.IsNullOrWhiteSpace(purchase.SupplierName) ? "—" : purchase.SupplierName) +
                "   •   Склад: " + purchase.WarehouseName +
                "   •   Сесій: " + purchase.SessionCount +
                (string.IsNullOrWhiteSpace(purchase.DocumentNumber) ? string.Empty : "   •   Накладна: " + purchase.DocumentNumber) +
                (string.IsNullOrWhiteSpace(purchase.Comment) ? string.Empty : "\nКоментар: " + purchase.Comment);
            // N2 gives two decimals with group separators, formatted for the current culture.
            TotalCostText.Text = purchase.TotalCost.ToString("N2") + " грн";
            TotalRetailText.Text = purchase.TotalRetail.ToString("N2") + " грн";
            // Shown as paid amount, then debt amount, separated by a slash.
            PaymentText.Text = purchase.PaidAmount.ToString("N2") + " / " + purchase.DebtAmount.ToString("N2") + " грн";
            ItemsGrid.ItemsSource = purchase.Items;
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
