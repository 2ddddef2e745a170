using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// The fiscal receipts that are not done yet: each can be checked with the provider and sent
    /// again, the way the fiscal control centre does it for one receipt.
    /// </summary>
    public sealed class FiscalRecoveryWindow : Window
    {
        private readonly User _user;
        private readonly FiscalRepository _fiscal = new FiscalRepository();
        private readonly FiscalReceiptProcessor _processor = new FiscalReceiptProcessor();
        private readonly DataGrid _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true };
        private readonly Button _retry = new Button { Content = "Перевірити та повторити", MinWidth = 190, MinHeight = 30 };

        public FiscalRecoveryWindow(User user)
        {
            // prro.view is not a business-write key, so the list opens even while writes are
            // denied.
            PermissionService.Demand(user, "prro.view", "відновлення фіскальних документів");
            _user = user;
            Title = "Відновлення фіскальних документів"; Width = 900; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            // Retry is offered only to users with prro.manage.
            _retry.IsEnabled = PermissionService.Has(user, "prro.manage");
            _retry.Click += async (_, __) =>
            {
                if (!(_grid.SelectedItem is FiscalReceiptRecord selected)) return;
                // The button stays disabled during the await so one receipt cannot be sent twice
                // at once.
                _retry.IsEnabled = false;
                try
                {
                    // The permission is checked again at click time, not only when the window
                    // opened.
                    PermissionService.Demand(_user, "prro.manage", "повторну перевірку фіскального документа");
                    // A RETURN with a ReturnId resets the return, and otherwise the sale is reset.
                    // With neither id set, the processor runs without a reset.
                    if (string.Equals(selected.DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase) && selected.ReturnId.HasValue) _fiscal.ResetReturnForRetry(selected.ReturnId.Value);
                    else if (selected.SaleId.HasValue) _fiscal.ResetForRetry(selected.SaleId.Value);
                    var result = await _processor.VerifyOrRetryAsync(selected);
                    MessageBox.Show(this, result.Message, Title, MessageBoxButton.OK, result.IsFiscalized ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
                finally { _retry.IsEnabled = PermissionService.Has(_user, "prro.manage"); Reload(); }
            };
            var root = new DockPanel { Margin = new Thickness(12) };
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            bar.Children.Add(_retry);
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar); root.Children.Add(_grid);
            Content = root;
            Reload();
        }

        private void Reload()
        {
            // Done rows are filtered out only after the 500 most recent receipts are fetched, so
            // older unfinished receipts do not appear. The status test ignores case.
            _grid.ItemsSource = _fiscal.GetRecentReceipts(500).Where(x => !string.Equals(x.Status, "Done", StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
