/*
 * A WPF window for local diagnostics of KEP signing on native PRRO profiles. It lists active
 * profiles, probes the IIT native library only when the user clicks Probe, and arms or disarms a
 * timed signing session through PrroIitEusignRuntime. The window keeps three pieces of state: the
 * profile list, the last probe result and the last session snapshot. Each action ends in Render,
 * which redraws the probe, session and safety panels and recomputes which buttons are enabled.
 * Opening the window requires prro.view. Without prro.manage, Disarm and the TTL choice stay
 * disabled and the Arm handlers refuse to act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroKepDiagnosticsWindow : Window
    {
        /// <summary>
        /// Pairs a session lifetime in minutes with the text shown for it in TtlBox.
        /// </summary>
        private sealed class TtlChoice
        {
            public TtlChoice(int minutes, string label)
            {
                Minutes = minutes;
                Label = label;
            }

            public int Minutes { get; private set; }

            public string Label { get; private set; }
        }

        private readonly User _user;
        /// <summary>
        /// Read once in the constructor, so a permission change while the window is open is not
        /// picked up.
        /// </summary>
        private readonly bool _canManage;
        private readonly PrroKepDiagnosticsService _service =
            new PrroKepDiagnosticsService();
        private List<PrroKepDiagnosticsProfileRow> _profiles =
            new List<PrroKepDiagnosticsProfileRow>();
        /// <summary>
        /// Stays null until Probe is clicked, or again after a probe throws. CanArm and the panels
        /// receive it as it stands.
        /// </summary>
        private PrroIitEusignNativeProbe _probe;
        private PrroIitEusignArmSnapshot _snapshot;

        public PrroKepDiagnosticsWindow(User user)
        {
            _user = user ?? throw new ArgumentNullException("user");
            PermissionService.Demand(
                _user,
                "prro.view",
                "перегляд Native ПРРО КЕП diagnostics");
            _canManage = PermissionService.Has(
                _user,
                "prro.manage");
            InitializeComponent();
            TtlBox.ItemsSource = new[]
            {
                new TtlChoice(
                    5,
                    "5 хвилин"),
                new TtlChoice(
                    10,
                    "10 хвилин"),
                new TtlChoice(
                    15,
                    "15 хвилин"),
                new TtlChoice(
                    30,
                    "30 хвилин")
            };
            // Preselects the 10-minute choice by value rather than by object.
            TtlBox.SelectedValue = 10;
            PermissionText.Text = _canManage
                ? "Права: prro.view + prro.manage. Probe, Arm і Disarm доступні."
                : "Права: тільки prro.view. Probe доступний; Arm/Disarm заблоковані.";
            Loaded += delegate { ReloadLocal(); };
        }

        private PrroKepDiagnosticsProfileRow SelectedProfile
        {
            get { return ProfilesGrid.SelectedItem as PrroKepDiagnosticsProfileRow; }
        }

        private void ReloadLocal()
        {
            // The id is captured before the list is replaced because the reloaded rows are new
            // objects. Selection is restored by id: if profile 7 was selected and still exists, it
            // is reselected; otherwise the first row is chosen.
            long? selectedId = SelectedProfile == null
                ? (long?)null
                : SelectedProfile.FiscalProfileId;
            try
            {
                _profiles = _service.LoadActiveNativeProfiles();
                ProfilesGrid.ItemsSource = _profiles;
                if (selectedId.HasValue)
                {
                    PrroKepDiagnosticsProfileRow match = _profiles.FirstOrDefault(
                        delegate(PrroKepDiagnosticsProfileRow x)
                        {
                            return x.FiscalProfileId == selectedId.Value;
                        });
                    if (match != null) ProfilesGrid.SelectedItem = match;
                }
                if (ProfilesGrid.SelectedItem == null && _profiles.Count > 0)
                {
                    ProfilesGrid.SelectedIndex = 0;
                }
                // Reload does not touch _probe, so an earlier probe result survives a refresh.
                // Only the session snapshot is re-read.
                _snapshot = PrroIitEusignRuntime.GetSnapshot();
                Render();
                StatusText.Text = _profiles.Count == 0
                    ? "Активні профілі provider_type=NorvaFenPRRO не знайдено."
                    : "Локальні дані оновлено. Probe IIT виконується тільки явною кнопкою.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося завантажити Native ПРРО профілі: " + ex.Message;
                // On a load failure Render is skipped, so Arm and Disarm are disabled directly to
                // avoid acting on an unknown profile list.
                ArmButton.IsEnabled = false;
                DisarmButton.IsEnabled = false;
            }
        }

        private void ProbeButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Probe is disabled for the duration of the native call, so this guard drops clicks
            // that arrive while it is off. The finally block always turns it back on.
            if (ProbeButton.IsEnabled == false) return;
            try
            {
                ProbeButton.IsEnabled = false;
                StatusText.Text = "Перевіряю локальну IIT EUSignCP.dll. ДПС не викликається.";
                _probe = PrroIitEusignRuntime.ProbeNativeBoundary();
                Render();
                StatusText.Text = _probe != null && _probe.IsUsableBoundary
                    ? "IIT boundary PASS. Перевірте шлях/версію/SHA-256 перед Arm."
                    : "IIT boundary BLOCKED: "
                        + (_probe == null ? "немає результату." : _probe.Message);
            }
            catch (Exception ex)
            {
                // Clearing the result after a failed probe means an earlier PASS no longer feeds
                // CanArm or the panels.
                _probe = null;
                StatusText.Text = "IIT probe error: " + ex.Message;
                Render();
            }
            finally
            {
                ProbeButton.IsEnabled = true;
            }
        }

        private void ArmButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrroKepDiagnosticsProfileRow profile = SelectedProfile;
            // The handler repeats the CanArm check itself instead of trusting the button's enabled
            // state.
            if (PrroKepDiagnosticsService.CanArm(profile, _probe, _canManage) == false)
            {
                StatusText.Text = "Arm недоступний: потрібні prro.manage, валідний профіль та PASS Probe IIT.";
                return;
            }

            // Falls back to 10 minutes when no TTL is selected.
            int minutes = Convert.ToInt32(TtlBox.SelectedValue ?? 10);
            MessageBoxResult answer = MessageBox.Show(
                this,
                "NorvaFen відкриє офіційне вікно IIT для вибору КЕП.\n\n"
                    + "Після вибору буде локально перевірено:\n"
                    + "• власника КЕП проти вибраного ФОП/юр. особи;\n"
                    + "• sign→verify тимчасових діагностичних байтів;\n"
                    + "• той самий сертифікат підписанта.\n\n"
                    + "Жодного lastChk/statusRro/sendChk і жодного іншого запиту до ДПС не буде.\n\n"
                    + "Профіль: " + profile.ProfileDisplay + "\n"
                    + "ФН: " + profile.FiscalNumber + "\n"
                    + "ІПН/ЄДРПОУ: " + profile.TaxIdMasked + "\n"
                    + "TTL: " + minutes.ToString() + " хв.\n\n"
                    + "Продовжити?",
                "Native ПРРО · Arm КЕП",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            // The dialog defaults to No, and any answer other than Yes, including closing the
            // dialog, cancels arming.
            if (answer != MessageBoxResult.Yes) return;

            try
            {
                ArmButton.IsEnabled = false;
                ProbeButton.IsEnabled = false;
                StatusText.Text = "Очікую IIT та виконую локальні identity/sign→verify gates…";
                // The chosen minutes become the session lifetime; for example, 15 becomes a
                // TimeSpan of 00:15:00. Probe stays disabled while the interactive IIT dialog and
                // checks run.
                _snapshot = PrroIitEusignRuntime.ArmProfileInteractive(
                    profile.FiscalProfileId,
                    TimeSpan.FromMinutes(minutes));
                StatusText.Text = _snapshot != null && _snapshot.IsArmed
                    ? "KEP ARM PASS. Це лише локальна сесія; ДПС не викликався."
                    : "KEP Arm не підтверджений.";
                Render();
            }
            catch (Exception ex)
            {
                // After a failure the runtime is asked for its current snapshot, so the panels
                // show whatever session actually exists.
                _snapshot = PrroIitEusignRuntime.GetSnapshot();
                StatusText.Text = "KEP Arm BLOCKED: " + ex.Message;
                Render();
            }
            finally
            {
                // Probe is re-enabled and the Arm and Disarm states are recomputed on both the
                // success and the failure path.
                ProbeButton.IsEnabled = true;
                RefreshButtons();
            }
        }

        private void DisarmButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_canManage == false) return;
            try
            {
                PrroIitEusignRuntime.Disarm();
                _snapshot = PrroIitEusignRuntime.GetSnapshot();
                StatusText.Text = "КЕП session скинуто. Приватний ключ більше не вважається armed.";
                Render();
            }
            catch (Exception ex)
            {
                // On failure Render is not called, so the session panel keeps showing its previous
                // state.
                StatusText.Text = "Disarm error: " + ex.Message;
            }
        }

        private void ProfilesGrid_OnSelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // A new profile changes the safety text and the CanArm result, so everything is
            // re-rendered.
            Render();
        }

        private void CopyButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selected profile may be null, and the probe and snapshot are passed as last
                // stored.
                Clipboard.SetText(PrroKepDiagnosticsService.BuildDiagnosticReport(
                    SelectedProfile,
                    _probe,
                    _snapshot));
                StatusText.Text = "Diagnostics скопійовано. Повний ІПН/ЄДРПОУ, PIN і приватний ключ у звіт не включаються.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося скопіювати diagnostics: " + ex.Message;
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            ReloadLocal();
        }

        private void Window_OnPreviewKeyDown(
            object sender,
            System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes and returns before F5 is examined. Both keys are marked handled so
            // child controls do not also act on them.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }
            if (e.Key == System.Windows.Input.Key.F5)
            {
                e.Handled = true;
                ReloadLocal();
            }
        }

        /// <summary>
        /// RenderSnapshot runs before RefreshButtons so the Disarm state is computed from the
        /// freshly read snapshot.
        /// </summary>
        private void Render()
        {
            RenderProbe();
            RenderSnapshot();
            RenderSafety();
            RefreshButtons();
        }

        private void RenderProbe()
        {
            if (_probe == null)
            {
                ProbeStateText.Text = "Ще не перевірено";
                DllPathText.Text = "—";
                DllEvidenceText.Text = "—";
                return;
            }
            // The result prefix comes from IsUsableBoundary. A null message adds nothing after the
            // separator.
            ProbeStateText.Text = (_probe.IsUsableBoundary ? "PASS · " : "BLOCKED · ")
                + (_probe.Message ?? string.Empty);
            DllPathText.Text = String.IsNullOrWhiteSpace(_probe.LoadedLibraryPath)
                ? "—"
                : _probe.LoadedLibraryPath;
            DllEvidenceText.Text = "version=" + (String.IsNullOrWhiteSpace(_probe.FileVersion)
                    ? "—"
                    : _probe.FileVersion)
                + " · sha256=" + (String.IsNullOrWhiteSpace(_probe.FileSha256)
                    ? "—"
                    : _probe.FileSha256);
        }

        private void RenderSnapshot()
        {
            // Every render replaces _snapshot with the runtime's current state, overriding any
            // value assigned earlier by Arm or Disarm.
            _snapshot = PrroIitEusignRuntime.GetSnapshot();
            // Both a missing and an unarmed session show dashes. An unarmed snapshot still shows
            // its message.
            if (_snapshot == null || _snapshot.IsArmed == false)
            {
                SessionStateText.Text = "Не активна";
                IdentityText.Text = "—";
                CertificateText.Text = "—";
                CertificateEvidenceText.Text = "—";
                ExpiryText.Text = "—";
                SessionMessageText.Text = _snapshot == null
                    ? "—"
                    : _snapshot.Message ?? "—";
                return;
            }
            SessionStateText.Text = "ARMED · profile #" + _snapshot.FiscalProfileId.ToString()
                + " · identity=" + (_snapshot.IdentityVerified ? "PASS" : "FAIL")
                + " · local sign→verify=" + (_snapshot.LocalSmokeTestPassed ? "PASS" : "FAIL");
            IdentityText.Text = (_snapshot.MatchedCertificateField ?? "identity")
                + ": " + (_snapshot.ExpectedTaxIdMasked ?? "—")
                + " ↔ " + (_snapshot.CertificateTaxIdMasked ?? "—");
            CertificateText.Text = String.IsNullOrWhiteSpace(_snapshot.CertificateSubject)
                ? "—"
                : _snapshot.CertificateSubject;
            CertificateEvidenceText.Text = "serial=" + (String.IsNullOrWhiteSpace(_snapshot.CertificateSerial)
                    ? "—"
                    : _snapshot.CertificateSerial)
                + " · issuer=" + (String.IsNullOrWhiteSpace(_snapshot.CertificateIssuerCN)
                    ? "—"
                    : _snapshot.CertificateIssuerCN);
            // The expiry is kept in UTC and converted to local time only for display.
            ExpiryText.Text = _snapshot.ExpiresAtUtc == null
                ? "—"
                : _snapshot.ExpiresAtUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
            SessionMessageText.Text = _snapshot.Message ?? "—";
        }

        private void RenderSafety()
        {
            PrroKepDiagnosticsProfileRow profile = SelectedProfile;
            List<string> lines = new List<string>();
            // The first two lines are fixed text and are added regardless of profile, probe or
            // permission.
            lines.Add("ДПС network: BLOCKED для цього вікна.");
            lines.Add("Private key/PIN persistence: відсутнє.");
            if (profile == null)
            {
                lines.Add("Profile: не вибрано.");
            }
            else
            {
                lines.Add("Profile public identity: "
                    + (profile.IdentityReady ? "PASS" : "BLOCKED")
                    + " · " + profile.IdentityStatus);
            }
            if (_probe == null)
            {
                lines.Add("IIT boundary: не перевірено.");
            }
            else
            {
                lines.Add("IIT boundary: "
                    + (_probe.IsUsableBoundary ? "PASS" : "BLOCKED")
                    + (_probe.AppLocalLibraryRejected ? " · app-local DLL rejected" : string.Empty));
            }
            lines.Add("Arm permission: " + (_canManage ? "PASS (prro.manage)" : "BLOCKED (потрібне prro.manage)"));
            SafetyText.Text = String.Join("\n", lines);
        }

        private void RefreshButtons()
        {
            // Arm depends on CanArm with the same arguments used by the click handler. Disarm
            // needs prro.manage and an armed snapshot, and Copy stays enabled regardless of state.
            ArmButton.IsEnabled = PrroKepDiagnosticsService.CanArm(
                SelectedProfile,
                _probe,
                _canManage);
            DisarmButton.IsEnabled = _canManage
                && _snapshot != null
                && _snapshot.IsArmed;
            TtlBox.IsEnabled = _canManage;
            CopyButton.IsEnabled = true;
        }
    }
}
