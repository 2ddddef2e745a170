/*
 * Shows TEST execution evidence for one store. Reload captures a snapshot from
 * PrroExecutionEvidenceService for the jobs grid and the summary, loads up to 200 history rows,
 * and builds one contract status line. Selecting a job shows its canonical evidence text followed
 * by its SHA-256 line, which can be copied to the clipboard. Buttons and function keys open
 * related dialogs modally and reload afterwards.
 */
using System;
using System.Windows;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroExecutionEvidenceWindow : Window
    {
        private readonly PrroExecutionEvidenceService _service = new PrroExecutionEvidenceService();
        private readonly User _user;
        private readonly long _storeId;

        public PrroExecutionEvidenceWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _storeId = storeId;
            // The view permission is demanded before the window's controls are created.
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО TEST evidence");
            InitializeComponent();
            Loaded += (s, e) => Reload();
        }

        private void Reload()
        {
            try
            {
                // The snapshot and the history come from two separate service calls. History is
                // limited to 200 rows.
                var snapshot = _service.Capture(_storeId);
                JobsGrid.ItemsSource = snapshot.Jobs;
                HistoryGrid.ItemsSource = _service.GetHistory(_storeId, 200);
                SummaryText.Text = snapshot.Summary;
                // A missing protocol revision or runtime id shows a dash. The fingerprint is
                // shortened by Short, and each boolean flag is shown as a word.
                ContractText.Text = "protocol " + (snapshot.Contract.RequiredProtocolRevision ?? "—") +
                    " · contract " + Short(snapshot.Contract.ContractFingerprint) +
                    " · runtime " + (snapshot.Contract.RuntimeTypeId ?? "—") +
                    " · TEST-only " + (snapshot.Contract.TestOnlyBoundaryVerified ? "VERIFIED" : "BLOCKED") +
                    " · executor " + (snapshot.Contract.RemoteSaleReturnExecutionWired ? "WIRED" : "DISABLED") +
                    " · production " + (snapshot.Contract.ProductionExecutionEnabled ? "ENABLED" : "DISABLED");
                // The first job is selected only when nothing is selected and the grid has rows.
                if (JobsGrid.SelectedItem == null && JobsGrid.Items.Count > 0)
                    JobsGrid.SelectedIndex = 0;
                RenderSelected();
            }
            catch (Exception ex)
            {
                // Failures are shown only in the summary text. The grids keep whatever they last
                // held.
                SummaryText.Text = "Evidence error: " + ex.Message;
            }
        }

        private void RenderSelected()
        {
            var row = JobsGrid.SelectedItem as PrroExecutionEvidenceRow;
            // The hash line is appended directly after the canonical text with no separator added,
            // and ends with a newline. No selection clears the box.
            EvidenceTextBox.Text = row == null
                ? string.Empty
                : (row.CanonicalEvidence ?? string.Empty) + "evidence_sha256=" + (row.EvidenceSha256 ?? string.Empty) + Environment.NewLine;
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) { Reload(); }
        private void JobsGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { RenderSelected(); }

        private void CopyButton_OnClick(object sender, RoutedEventArgs e)
        {
            string text = EvidenceTextBox.Text;
            // Does nothing when the box is empty or whitespace.
            if (string.IsNullOrWhiteSpace(text)) return;
            try
            {
                // Clipboard access can throw, and that failure is reported in the summary instead
                // of propagating.
                Clipboard.SetText(text);
                SummaryText.Text = "Evidence скопійовано в буфер обміну. Жодного network/KEP виклику не виконано.";
            }
            catch (Exception ex)
            {
                SummaryText.Text = "Не вдалося скопіювати evidence: " + ex.Message;
            }
        }

        private void SessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroExecutionSessionWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void PlanButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroExecutionPlanWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void ActivationButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroProtocolActivationWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control;
            if (e.Key == System.Windows.Input.Key.F5) { e.Handled = true; Reload(); return; }
            if (e.Key == System.Windows.Input.Key.F11) { e.Handled = true; ActivationButton_OnClick(this, new RoutedEventArgs()); return; }
            // Ctrl+F12 must be tested before plain F12, because the plain F12 branch does not
            // check modifiers and would otherwise catch it.
            if (ctrl && e.Key == System.Windows.Input.Key.F12) { e.Handled = true; SessionButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == System.Windows.Input.Key.F12) { e.Handled = true; PlanButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; Close(); }
        }

        /// <summary>
        /// Keeps at most the first 12 characters and always adds an ellipsis, even to shorter
        /// values: "abc" becomes "abc…". A null or blank value becomes a dash.
        /// </summary>
        private static string Short(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
        }
    }
}
