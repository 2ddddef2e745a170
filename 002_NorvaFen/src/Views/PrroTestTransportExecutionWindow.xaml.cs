/*
 * Lists transport handoffs and past results for one store. A user with manage permission can run a
 * single asynchronous test-transport attempt for the selected handoff. The _executing flag is set
 * before the await and cleared in finally; while it is set, the execute button stays disabled and
 * Escape is ignored. RefreshButtons recomputes the button after each reload and selection change
 * from permission, the flag, and the service's CanExecute. An optional handoff id is selected once
 * the first load finishes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views;

public partial class PrroTestTransportExecutionWindow : Window
{
    private readonly PrroTestTransportExecutionService _service = new PrroTestTransportExecutionService();
    private readonly User _user;
    private readonly long _storeId;
    /// <summary>
    /// Permission is read once at construction, so a later change is not seen until the window is
    /// reopened.
    /// </summary>
    private readonly bool _canManage;
    private bool _executing;

    public PrroTestTransportExecutionWindow(User user, long storeId, long? selectedHandoffId = null)
    {
        _user = user ?? throw new ArgumentNullException(nameof(user));
        _storeId = storeId;
        PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО DPS TEST executor");
        _canManage = PermissionService.Has(_user, "prro.manage");
        InitializeComponent();
        Loaded += (s, e) =>
        {
            Reload();
            // The preselection runs after Reload fills the grid; if the id is not found, the first
            // row chosen by Reload stays selected.
            if (selectedHandoffId.HasValue) SelectHandoff(selectedHandoffId.Value);
        };
    }

    private void Reload()
    {
        try
        {
            var snapshot = _service.GetSnapshot(_storeId);
            HandoffsGrid.ItemsSource = snapshot.Handoffs;
            ResultsGrid.ItemsSource = snapshot.Results;
            SummaryText.Text = snapshot.Executor.Summary + " · " + snapshot.Executor.ConfigurationMessage;
            // When nothing is selected, the first row is chosen so the button state has a row to
            // evaluate.
            if (HandoffsGrid.SelectedItem == null && HandoffsGrid.Items.Count > 0) HandoffsGrid.SelectedIndex = 0;
            RefreshButtons();
        }
        catch (Exception ex)
        {
            SummaryText.Text = "TEST executor error: " + ex.Message;
            ExecuteButton.IsEnabled = false;
        }
    }

    private void SelectHandoff(long id)
    {
        // This is a linear scan over the grid items that stops at the first row whose Id matches.
        foreach (var item in HandoffsGrid.Items)
        {
            if (item is PrroTransportHandoffRow row && row.Id == id)
            {
                HandoffsGrid.SelectedItem = row;
                HandoffsGrid.ScrollIntoView(row);
                break;
            }
        }
        RefreshButtons();
    }

    private void RefreshButtons()
    {
        var selected = HandoffsGrid.SelectedItem as PrroTransportHandoffRow;
        string reason = string.Empty;
        // The && chain short-circuits: while executing or without manage permission, CanExecute is
        // skipped and reason stays empty.
        ExecuteButton.IsEnabled = !_executing && _canManage && _service.CanExecute(selected, out reason);
        // The refusal reason is shown only for a selected row while idle and disabled, and a
        // second snapshot is fetched just to build this summary.
        if (selected != null && !_executing && !ExecuteButton.IsEnabled)
        {
            SummaryText.Text = _service.GetSnapshot(_storeId).Executor.Summary + " · selected: " + reason;
        }
    }

    private async void ExecuteButton_OnClick(object sender, RoutedEventArgs e)
    {
        var selected = HandoffsGrid.SelectedItem as PrroTransportHandoffRow;
        if (selected == null) return;
        string reason;
        // The check is repeated at click time because the button state may be stale since the last
        // refresh.
        if (!_service.CanExecute(selected, out reason)) { SummaryText.Text = reason; RefreshButtons(); return; }
        var result = MessageBox.Show(this,
            "Виконати ОДНУ спробу передачі handoff #" + selected.Id + " / job #" + selected.FiscalJobId +
            " у DPS TEST?\n\nПісля переходу TransportStarted будь-який timeout/exception/ERROR_SAVE стане NeedsReview. Автоматичного повтору НЕ буде. TEST-чеки не є фіскальними.",
            "Native ПРРО · DPS TEST one-shot", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;
        // Setting the flag and refreshing before the await disables the button, so a second click
        // cannot start another attempt meanwhile.
        _executing = true;
        RefreshButtons();
        string outcome = string.Empty;
        try
        {
            var record = await _service.ExecutePreparedAsync(selected.Id, _user);
            outcome = "DPS TEST result: " + record.Classification + " · status " + record.DpsStatusDisplay + " · " + record.Message;
        }
        catch (Exception ex)
        {
            // The exception becomes outcome text and is not rethrown out of the async void
            // handler.
            outcome = "TEST attempt не стартував або був заблокований до transport boundary: " + ex.Message;
        }
        finally
        {
            _executing = false;
            // Reload rewrites SummaryText, so the outcome is assigned after it to stay visible.
            Reload();
            SummaryText.Text = outcome;
        }
    }

    private void RefreshButton_OnClick(object sender, RoutedEventArgs e) { Reload(); }
    private void HandoffsGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { RefreshButtons(); }
    private void HandoffButton_OnClick(object sender, RoutedEventArgs e)
    {
        var window = new PrroTransportHandoffWindow(_user, _storeId) { Owner = this };
        window.ShowDialog();
        Reload();
    }

    private void ReconciliationButton_OnClick(object sender, RoutedEventArgs e)
    {
        var window = new PrroTransportReconciliationWindow(_user, _storeId) { Owner = this };
        window.ShowDialog();
        Reload();
    }

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is ignored during an attempt so the window cannot close mid-transfer, while F5
        // still reloads.
        if (e.Key == Key.Escape && !_executing) { e.Handled = true; Close(); }
        else if (e.Key == Key.F5) { e.Handled = true; Reload(); }
    }
}
