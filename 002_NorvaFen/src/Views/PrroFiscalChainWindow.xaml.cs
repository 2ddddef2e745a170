/*
 * A WPF window shows the hash-chain state of one store's fiscal profiles and check envelopes,
 * using a snapshot from PrroFiscalChainService. The constructor checks its arguments and the
 * "prro.view" permission, and only then builds the UI. The snapshot loads when the window opens.
 * It reloads on Refresh, on F5, and after any of the three child dialogs closes. Selecting a row
 * in one grid clears the other, and RenderDetails describes whichever row remains selected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroFiscalChainWindow : Window
    {
        private readonly PrroFiscalChainService _service = new PrroFiscalChainService();
        private readonly User _user;
        private readonly long _storeId;
        private PrroFiscalChainSnapshot _snapshot;

        public PrroFiscalChainWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            _storeId = storeId;
            // This runs before InitializeComponent and before the Loaded handler is attached, so
            // nothing is built or loaded unless the call returns.
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО hash-chain");
            InitializeComponent();
            Loaded += (s, e) => ReloadSafe();
        }

        private void ReloadSafe()
        {
            try
            {
                // The ids are read before the grids are rebound, because rebinding replaces the
                // selected items; they are matched again by id afterwards.
                var selectedProfileId = (ProfilesGrid.SelectedItem as PrroChainAnchorRecord)?.FiscalProfileId;
                var selectedJobId = (EnvelopesGrid.SelectedItem as PrroCheckEnvelopeRecord)?.FiscalJobId;
                _snapshot = _service.GetSnapshot(_storeId);
                ProfilesGrid.ItemsSource = _snapshot.Profiles;
                EnvelopesGrid.ItemsSource = _snapshot.Envelopes;
                SummaryText.Text = _snapshot.Summary;
                if (selectedProfileId.HasValue) ProfilesGrid.SelectedItem = _snapshot.Profiles.FirstOrDefault(x => x.FiscalProfileId == selectedProfileId.Value);
                if (selectedJobId.HasValue) EnvelopesGrid.SelectedItem = _snapshot.Envelopes.FirstOrDefault(x => x.FiscalJobId == selectedJobId.Value);
                // Falls back to the first profile when no profile selection came back, such as on
                // first load.
                if (ProfilesGrid.SelectedItem == null && ProfilesGrid.Items.Count > 0) ProfilesGrid.SelectedIndex = 0;
                RenderDetails();
            }
            catch (Exception ex)
            {
                // If GetSnapshot throws, the grids and _snapshot keep their previous values and
                // only the details text changes.
                DetailsText.Text = "Не вдалося побудувати chain snapshot: " + ex.Message;
            }
        }

        private void RenderDetails()
        {
            // An envelope selection takes priority over a profile selection.
            if (EnvelopesGrid.SelectedItem is PrroCheckEnvelopeRecord envelope)
            {
                DetailsText.Text = "Fiscal job #" + envelope.FiscalJobId + " · " + envelope.SourceDisplay + " · " + envelope.StateDisplay + ". " + envelope.BlockReason;
                return;
            }

            if (!(ProfilesGrid.SelectedItem is PrroChainAnchorRecord anchor))
            {
                DetailsText.Text = "Оберіть ПРРО або envelope.";
                return;
            }
            // LastError is appended only when it has non-whitespace text, so an anchor without an
            // error gets no trailing separator.
            DetailsText.Text = anchor.FiscalProfileName + " · " + anchor.TrustDisplay + " · source: " + anchor.SourceDisplay + " · last local: " + anchor.LocalNumberDisplay + " · previous XML SHA: " + anchor.HashDisplay + (string.IsNullOrWhiteSpace(anchor.LastError) ? string.Empty : " · " + anchor.LastError);
        }

        private void ProfilesGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing the other grid fires that grid's handler as well. Its SelectedItem is then
            // null, so it does not clear this grid back, and the two handlers stop after one
            // round.
            if (ProfilesGrid.SelectedItem != null) EnvelopesGrid.SelectedItem = null;
            RenderDetails();
        }

        private void EnvelopesGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (EnvelopesGrid.SelectedItem != null) ProfilesGrid.SelectedItem = null;
            RenderDetails();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) => ReloadSafe();

        private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the child window closes, and the reload then picks up
            // whatever the dialog changed.
            var window = new PrroRecoveryCenterWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        private void DayButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroDayOperationsWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        private void ActivationGateButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroProtocolActivationWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        /// <summary>
        /// This is a preview event, so the shortcuts are caught at the window before a focused grid
        /// sees the key. Setting Handled stops further routing. F8, F9 and F11 reuse the button
        /// handlers.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
            if (e.Key == Key.F5) { e.Handled = true; ReloadSafe(); return; }
            if (e.Key == Key.F8) { e.Handled = true; DayButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == Key.F9) { e.Handled = true; RecoveryButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == Key.F11) { e.Handled = true; ActivationGateButton_OnClick(this, new RoutedEventArgs()); }
        }
    }
}
