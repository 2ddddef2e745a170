/*
 * Startup splash window that shows the current stage, a detail line and a running seconds counter.
 * A DispatcherTimer ticks once a second and computes elapsed time from the UTC instant captured at
 * construction. SetStage can be called from any thread. Any close attempt is cancelled until the
 * owner calls CloseFromOwner, which stops the timer and lifts the block.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using NorvaFen.Infrastructure;

namespace NorvaFen.Views
{
    public partial class StartupProgressWindow : Window
    {
        private readonly DateTime _started = DateTime.UtcNow;
        private readonly DispatcherTimer _timer;
        private readonly bool _modernInterface;
        private bool _allowClose;

        public StartupProgressWindow()
        {
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            Closing += OnClosing;
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += delegate
            {
                // Truncation means 1.9 s shows as 1 s. The clamp keeps the counter at zero if the
                // clock moves backwards.
                int seconds = Math.Max(0, (int)(DateTime.UtcNow - _started).TotalSeconds);
                ElapsedText.Text = "Минуло: " + seconds + " с";
            };
            _timer.Start();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }
            // Reached only when the modern interface was active at construction. FindResource
            // throws if a key is missing.
            Background = FindResource("BgBrush") as Brush;
            StartupCard.Style = FindResource("ModernSurfaceStyle") as Style;
            StartupCard.Padding = new Thickness(26);
            StartupTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            StartupTitleText.FontSize = 25;
            StartupSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            StageText.Style = FindResource("ModernSectionTitleTextStyle") as Style;
            StageText.FontSize = 16;
            DetailText.Style = FindResource("ModernCaptionTextStyle") as Style;
            ElapsedText.Style = FindResource("ModernCaptionTextStyle") as Style;
        }

        public void SetStage(string title, string details)
        {
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke is asynchronous, so a background caller returns before the text
                // changes.
                Dispatcher.BeginInvoke((Action)delegate { SetStage(title, details); });
                return;
            }
            // Blank arguments keep the previous text, so a caller can update just one of the two
            // lines.
            if (!string.IsNullOrWhiteSpace(title))
            {
                StageText.Text = title;
            }
            if (!string.IsNullOrWhiteSpace(details))
            {
                DetailText.Text = details;
            }
        }

        public void CloseFromOwner()
        {
            _timer.Stop();
            // Must be set before Close, or OnClosing cancels the close.
            _allowClose = true;
            Close();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (!_allowClose)
            {
                e.Cancel = true;
            }
        }
    }
}
