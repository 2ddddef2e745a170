/*
 * Shows a read-only status screen for one store's protocol activation contract. Reload fetches a
 * fresh snapshot and formats its contract fields into text blocks. It runs on load, on Refresh, on
 * F5, and after each child dialog closes. The child dialogs (execution readiness, fiscal chain,
 * recovery, execution plan) open modally with this window as owner, so the refresh runs only once
 * the child is gone.
 */
using System;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views;

public partial class PrroProtocolActivationWindow : Window
{
    /// <summary>
    /// Each window creates its own service instance, and no state is shared between windows here.
    /// </summary>
    private readonly PrroProtocolActivationService _service = new PrroProtocolActivationService();
    private readonly User _user;
    private readonly long _storeId;

    public PrroProtocolActivationWindow(User user, long storeId)
    {
        _user = user ?? throw new ArgumentNullException(nameof(user));
        _storeId = storeId;
        // The permission check runs before InitializeComponent, so if Demand throws, the
        // constructor fails and no window is built.
        PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО Activation Gate");
        InitializeComponent();
        // The first Reload waits for Loaded so the named text blocks and grid already exist when
        // they are filled.
        Loaded += (s, e) => Reload();
    }

    private void Reload()
    {
        try
        {
            // Any exception from the snapshot or from formatting jumps to the catch, which
            // rewrites only SummaryText; the other text blocks keep their values from the last
            // successful load.
            var snapshot = _service.GetSnapshot(_storeId);
            var contract = snapshot.Contract;
            ProfilesGrid.ItemsSource = snapshot.Profiles;
            SummaryText.Text = snapshot.Summary + Environment.NewLine + contract.Summary;
            // The signer key id is appended only when it is not blank, and it is shortened through
            // Short.
            RuntimeText.Text = contract.RuntimeDisplay + " · " + contract.SignerDisplay +
                               (string.IsNullOrWhiteSpace(contract.SignerPublicKeyId) ? string.Empty : " · key " + Short(contract.SignerPublicKeyId));
            // Null endpoint and runtime fields are replaced by a dash so each segment still shows
            // a placeholder.
            EndpointText.Text = contract.EndpointDisplayText + " · " + (contract.EndpointDisplay ?? "—") +
                                " · runtime " + (contract.RuntimeTypeId ?? "—") +
                                (string.IsNullOrWhiteSpace(contract.RuntimeMessage) ? string.Empty : " · " + contract.RuntimeMessage);
            XmlText.Text = contract.XmlDisplay + " · required " + contract.RequiredProtocolRevision +
                           " · emitter " + (string.IsNullOrWhiteSpace(contract.XmlEmitterProtocolRevision) ? "—" : contract.XmlEmitterProtocolRevision) +
                           " · " + (contract.XmlEmitterId ?? "—");
            NumberingText.Text = contract.NumberingDisplay + " · rule " + (string.IsNullOrWhiteSpace(contract.LocalNumberRuleId) ? "—" : contract.LocalNumberRuleId) +
                                 " · " + (contract.LocalNumberRuleMessage ?? string.Empty);
            // The production flag is rendered as ENABLED or DISABLED, and the fixed trailing note
            // is appended in both cases.
            TransportText.Text = contract.TransportDisplay + " · production=" + (contract.ProductionExecutionEnabled ? "ENABLED" : "DISABLED") +
                                 ". v0.22 dry-run не має remote Sale/Return executor.";
            FingerprintText.Text = "contract fingerprint: " + (contract.ContractFingerprint ?? "—");
        }
        catch (Exception ex)
        {
            SummaryText.Text = "Activation Gate error: " + ex.Message;
        }
    }

    private static string Short(string value)
    {
        // Keeps at most the first 12 characters and always adds an ellipsis. A 20-character id
        // becomes 12 characters plus "…", a 5-character id stays whole plus "…", and a blank value
        // becomes a dash.
        return string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
    }

    private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
    {
        Reload();
    }

    private void ExecutionButton_OnClick(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the child closes, so the following Reload picks up anything
        // changed there.
        new PrroExecutionReadinessWindow(_user, _storeId) { Owner = this }.ShowDialog();
        Reload();
    }

    private void ChainButton_OnClick(object sender, RoutedEventArgs e)
    {
        new PrroFiscalChainWindow(_user, _storeId) { Owner = this }.ShowDialog();
        Reload();
    }

    private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
    {
        new PrroRecoveryCenterWindow(_user, _storeId) { Owner = this }.ShowDialog();
        Reload();
    }

    private void ExecutionPlanButton_OnClick(object sender, RoutedEventArgs e)
    {
        new PrroExecutionPlanWindow(_user, _storeId) { Owner = this }.ShowDialog();
        Reload();
    }

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys are handled in the window's preview event, so they fire before a focused control
        // such as the grid sees them; Handled stops further routing. F9, F10 and F12 reuse the
        // button handlers.
        if (e.Key == Key.F5)
        {
            e.Handled = true;
            Reload();
        }
        else if (e.Key == Key.F9)
        {
            e.Handled = true;
            RecoveryButton_OnClick(this, new RoutedEventArgs());
        }
        else if (e.Key == Key.F10)
        {
            e.Handled = true;
            ChainButton_OnClick(this, new RoutedEventArgs());
        }
        else if (e.Key == Key.F12)
        {
            e.Handled = true;
            ExecutionPlanButton_OnClick(this, new RoutedEventArgs());
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }
}
