/*
 * Helps the user find the MINI-T400ME and hands back a chosen serial port probe. On load it asks
 * Windows for matching devices off the UI thread and describes the first present one. The search
 * button probes serial ports, passing along any COM ports that inspection found, and lists
 * successful results first. When the user selects a successful row, Apply stores it in
 * SelectedProbe and closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>
    /// Finds the MINI-T400ME: shows what Windows reports about the device and its driver, probes
    /// the serial ports (the device's own port first, when Windows names one) and hands back the
    /// chosen successful probe in SelectedProbe; the caller saves it.
    /// </summary>
    public sealed class MiniT400ConnectionWizardWindow : Window
    {
        private readonly TextBlock _inspection = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        private readonly DataGrid _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true };
        private readonly Button _probe = new Button { Content = "Шукати пристрій", MinWidth = 150, MinHeight = 30, Margin = new Thickness(0, 0, 8, 0) };
        private readonly CheckBox _exhaustive = new CheckBox { Content = "Усі профілі порту", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        private readonly Button _apply = new Button { Content = "Застосувати", MinWidth = 120, MinHeight = 30, IsEnabled = false };
        /// <summary>
        /// Holds the COM ports Windows reported for the inspected devices. InspectAsync fills it;
        /// it stays empty until then, or when no device names a port.
        /// </summary>
        private List<string> _devicePorts = new List<string>();

        public MiniT400PortProbeResult SelectedProbe { get; private set; }

        public MiniT400ConnectionWizardWindow()
        {
            Title = "Майстер підключення MINI-T400ME"; Width = 900; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            _probe.Click += async (_, __) => await ProbeAsync();
            // Apply is enabled only while the selected row is a successful probe, so only a
            // successful result can be applied through the button.
            _grid.SelectionChanged += (_, __) => _apply.IsEnabled = _grid.SelectedItem is MiniT400PortProbeResult result && result.Success;
            // Setting DialogResult closes a window opened with ShowDialog. The caller reads
            // SelectedProbe afterwards.
            _apply.Click += (_, __) => { SelectedProbe = _grid.SelectedItem as MiniT400PortProbeResult; DialogResult = SelectedProbe != null; };
            var root = new DockPanel { Margin = new Thickness(12) };
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            bar.Children.Add(_probe); bar.Children.Add(_exhaustive); bar.Children.Add(_apply);
            DockPanel.SetDock(_inspection, Dock.Top); DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(_inspection); root.Children.Add(bar); root.Children.Add(_grid);
            Content = root;
            Loaded += async (_, __) => await InspectAsync();
        }

        private async Task InspectAsync()
        {
            try
            {
                MiniT400WindowsInspection inspection = await Task.Run(() => new MiniT400WindowsDeviceService().Inspect());
                // A present device is preferred; otherwise the first listed one is shown, so an
                // unplugged device's driver state is still visible. The result is null when
                // Windows lists no device.
                MiniT400WindowsDeviceInfo device = inspection.Devices.FirstOrDefault(x => x.Present) ?? inspection.Devices.FirstOrDefault();
                _devicePorts = inspection.Devices.Where(x => !string.IsNullOrWhiteSpace(x.ComPort)).Select(x => x.ComPort).ToList();
                // The logged state is NoDevice, DriverReady or DriverNotReady, chosen from the
                // same device that the text below describes.
                MiniT400WindowsDeviceService.LogWizardState(inspection, device, device == null ? "NoDevice" : device.DriverReady ? "DriverReady" : "DriverNotReady");
                _inspection.Text = device == null
                    ? "Windows не бачить MINI-T400ME. Підключіть пристрій або шукайте на всіх портах." + (string.IsNullOrWhiteSpace(inspection.Error) ? "" : "\n" + inspection.Error)
                    : (device.FriendlyName ?? device.DeviceId) + " · порт: " + (string.IsNullOrWhiteSpace(device.ComPort) ? "не визначено" : device.ComPort) + " · драйвер: " + device.DriverState;
            }
            catch (Exception ex)
            {
                _inspection.Text = "Не вдалося перевірити пристрої Windows: " + ex.Message;
            }
        }

        private async Task ProbeAsync()
        {
            _probe.IsEnabled = false; _apply.IsEnabled = false;
            try
            {
                // The checkbox and the port list are read here on the UI thread and captured as
                // locals before the probe moves to a worker thread.
                bool exhaustive = _exhaustive.IsChecked == true;
                List<string> ports = _devicePorts;
                // An empty port list is passed as null rather than as an empty list.
                List<MiniT400PortProbeResult> results = await Task.Run(() => new MiniT400Service().ProbePorts(exhaustive, ports.Count == 0 ? null : ports));
                // OrderByDescending on a bool puts successful probes (true) above failed ones
                // (false).
                _grid.ItemsSource = results.OrderByDescending(x => x.Success).ToList();
                if (results.Count == 0) MessageBox.Show(this, "Послідовних портів не знайдено.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { _probe.IsEnabled = true; }
        }
    }
}
