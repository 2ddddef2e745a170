/*
 * A WPF window that gives a read-only view of the fiscal jobs linked to one saga and of the frozen
 * fiscal document behind the selected job. Reload asks PrroFiscalInspectorService for the saga's
 * jobs, fills the job list and selects one. The selection-changed handler then calls LoadSelected,
 * which fetches that job's document and fills the grids and text blocks. Service errors are caught
 * and written to the status text instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroFiscalDocumentInspectorWindow : Window
    {
        private readonly User _currentUser;
        private readonly long _sagaId;
        private readonly long? _focusJobId;
        private readonly PrroFiscalInspectorService _service =
            new PrroFiscalInspectorService();

        public PrroFiscalDocumentInspectorWindow(
            User currentUser,
            long sagaId,
            long? focusJobId = null)
        {
            _currentUser = currentUser
                ?? throw new ArgumentNullException("currentUser");
            // The permission check runs before the saga id is stored and before
            // InitializeComponent builds any controls.
            PermissionService.Demand(
                _currentUser,
                "prro.view",
                "перегляд frozen fiscal payload");
            _sagaId = sagaId;
            _focusJobId = focusJobId;
            InitializeComponent();
            // The first fetch is deferred to Loaded so that JobBox and the text blocks already
            // exist when Reload writes to them.
            Loaded += delegate { Reload(); };
        }

        private PrroFiscalInspectorJobRow SelectedJob
        {
            get { return JobBox.SelectedItem as PrroFiscalInspectorJobRow; }
        }

        private void Reload()
        {
            try
            {
                List<PrroFiscalInspectorJobRow> jobs = _service.GetJobs(_sagaId);
                JobBox.ItemsSource = jobs;
                // A focus id that matches no row falls back to the first job. For example,
                // focusJobId 42 in a saga holding jobs 40 and 41 selects job 40. An empty list
                // leaves SelectedItem null.
                PrroFiscalInspectorJobRow focused = _focusJobId.HasValue
                    ? jobs.FirstOrDefault(delegate(PrroFiscalInspectorJobRow x)
                    {
                        return x.FiscalJobId == _focusJobId.Value;
                    })
                    : null;
                // Reload does not load the document itself; a change of selection raises
                // JobBox_OnSelectionChanged, which calls LoadSelected.
                JobBox.SelectedItem = focused ?? jobs.FirstOrDefault();
                // With no jobs, the panels are emptied and the status names the saga so the user
                // can tell why nothing is shown.
                if (jobs.Count == 0)
                {
                    ClearDocument();
                    StatusText.Text = "Saga #"
                        + _sagaId.ToString()
                        + " ще не має linked fiscal jobs.";
                }
            }
            catch (Exception ex)
            {
                // A failed read only updates the status, so grids from an earlier successful load
                // stay on screen.
                StatusText.Text = "Не вдалося прочитати inspector: " + ex.Message;
            }
        }

        private void LoadSelected()
        {
            PrroFiscalInspectorJobRow job = SelectedJob;
            // No selection, for instance after an empty reload, means nothing to show, so the
            // panels are cleared instead of calling the service.
            if (job == null)
            {
                ClearDocument();
                return;
            }
            try
            {
                PrroFiscalInspectorDocument document =
                    _service.GetDocument(_sagaId, job.FiscalJobId);
                ItemsGrid.ItemsSource = document.Items;
                PaymentsGrid.ItemsSource = document.Payments;
                IssuesGrid.ItemsSource = document.Issues;
                OverviewText.Text = document.OperationType
                    + " #" + document.SourceDocumentId.ToString()
                    + " · saga #" + document.SagaId.ToString()
                    + " / " + document.SagaStatus
                    + " · job #" + document.FiscalJobId.ToString()
                    + " / " + document.JobStatus
                    + " · ПРРО " + (document.FiscalNumber ?? "—")
                    + " · payload " + (document.PayloadStatus ?? "відсутній")
                    + " · " + document.TotalAmount.ToString("N2") + " грн · "
                    + document.IntegrityDisplay;
                // The stored hash and the recalculated hash are shown one above the other for
                // comparison. Either one falls back to "—" when null.
                HashText.Text = "SHA stored: "
                    + (document.CanonicalSha256 ?? "—")
                    + "\nSHA recalculated: "
                    + (document.RecomputedSha256 ?? "—");
                // The three error fields are concatenated without a null fallback, so a null error
                // prints as an empty string after its label.
                TechnicalText.Text =
                    "Saga: " + document.SagaId.ToString()
                    + " · " + document.SagaStatus
                    + "\nOperation/source: " + document.OperationType
                    + " / " + document.SourceDocumentId.ToString()
                    + "\nFiscal job: " + document.FiscalJobId.ToString()
                    + " · status=" + document.JobStatus
                    + " · attempts=" + document.JobAttemptCount.ToString()
                    + "\nFiscal leg: " + (document.FiscalLegId.HasValue
                        ? document.FiscalLegId.Value.ToString()
                        : "—")
                    + "\nFiscal profile/legal entity: "
                    + document.FiscalProfileId.ToString()
                    + " / " + document.LegalEntityId.ToString()
                    + "\nFiscal number: " + (document.FiscalNumber ?? "—")
                    + "\nIdempotency: " + (document.IdempotencyKey ?? "—")
                    + "\nSnapshot: " + (document.SnapshotId.HasValue
                        ? document.SnapshotId.Value.ToString()
                        : "—")
                    + " · status=" + (document.PayloadStatus ?? "—")
                    + "\nProtocol revision: " + (document.ProtocolRevision ?? "—")
                    + " · XML=" + (document.XmlSchemaStatus ?? "—")
                    + "\nPreparation: " + (document.PreparationStatus ?? "—")
                    + "\nJob error: " + document.JobLastError
                    + "\nPayload error: " + document.PayloadLastError
                    + "\nPreparation error: " + document.PreparationLastError;
                StatusText.Text = "Read-only preview. Items: "
                    + document.Items.Count.ToString()
                    + " · оплати: " + document.Payments.Count.ToString()
                    + " · issues: " + document.Issues.Count.ToString()
                    + ". Зовнішніх викликів немає.";
            }
            catch (Exception ex)
            {
                // Clearing here prevents a mix of the previous job's data and fields that were set
                // before the exception.
                ClearDocument();
                StatusText.Text = "Не вдалося відкрити fiscal document: "
                    + ex.Message;
            }
        }

        private void ClearDocument()
        {
            ItemsGrid.ItemsSource = null;
            PaymentsGrid.ItemsSource = null;
            IssuesGrid.ItemsSource = null;
            OverviewText.Text = "—";
            HashText.Text = "—";
            TechnicalText.Text = string.Empty;
        }

        private void JobBox_OnSelectionChanged(
            object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            LoadSelected();
        }

        private void RefreshButton_OnClick(
            object sender,
            RoutedEventArgs e)
        {
            Reload();
        }

        private void CloseButton_OnClick(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }

        private void Window_OnPreviewKeyDown(
            object sender,
            System.Windows.Input.KeyEventArgs e)
        {
            // Handling the keys in the preview phase lets F5 reload and Escape close even while a
            // grid has focus. Handled stops child controls from also acting on them.
            if (e.Key == System.Windows.Input.Key.F5)
            {
                e.Handled = true;
                Reload();
                return;
            }
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
