/*
 * Shows a small progress window while a database check runs, counting seconds since it was
 * created. The owner reports steps through SetStage, which may be called from any thread. It then
 * reports a result through SetCompleted, SetWarning or SetFailure, each of which stops the
 * one-second timer, and dismisses the window with CloseFromOwner.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using NorvaFen.Infrastructure;

namespace NorvaFen.Views
{
    /// <summary>
    /// Небольшое окно, которое пользователь видит во время проверки базы данных.
    /// </summary>
    public partial class BackgroundDatabaseVerificationWindow : Window
    {
        /// <summary>
        /// Captured in UTC, so the elapsed count ignores time-zone or daylight-saving changes.
        /// </summary>
        private readonly DateTime _started = DateTime.UtcNow;
        private readonly DispatcherTimer _timer;
        private readonly bool _modernInterface;

        public BackgroundDatabaseVerificationWindow()
        {
            InitializeComponent();
            // Read once here, so a later change of the setting does not restyle a window that is
            // already open.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // Placement waits for Loaded because ActualWidth and ActualHeight stay zero until the
            // first layout pass.
            Loaded += (s, e) => PlaceNearWorkArea();
            // The lambda reads _timer only when the window closes, after the assignment below has
            // run.
            Closed += (s, e) => _timer.Stop();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) =>
            {
                // The cast truncates, so 2.7 s shows as 2; Max keeps the count from going negative
                // if the system clock moves backward.
                var seconds = Math.Max(0, (int)(DateTime.UtcNow - _started).TotalSeconds);
                ElapsedText.Text = "Минуло: " + seconds + " с";
            };
            _timer.Start();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            Background = FindResource("BgBrush") as System.Windows.Media.Brush;
            VerificationCard.Style = FindResource("ModernSurfaceStyle") as Style;
            VerificationCard.Padding = new Thickness(20);
            TitleText.Style = FindResource("ModernSectionTitleTextStyle") as Style;
            StageText.FontSize = 14.0;
            DetailText.Style = FindResource("ModernCaptionTextStyle") as Style;
            ElapsedText.Style = FindResource("ModernCaptionTextStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        public void SetStage(string title, string details)
        {
            // Worker threads can report progress because an off-thread call re-posts itself to the
            // dispatcher and returns without waiting. The outcome methods touch controls directly,
            // so they need the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetStage(title, details)));
                return;
            }
            if (!string.IsNullOrWhiteSpace(title)) StageText.Text = title;
            if (!string.IsNullOrWhiteSpace(details)) DetailText.Text = details;
        }

        public void SetCompleted(string details)
        {
            _timer.Stop();
            TitleText.Text = "Базу перевірено";
            StageText.Text = "Помилок цілісності не знайдено";
            DetailText.Text = details;
            Progress.IsIndeterminate = false;
            Progress.Value = 100;
        }

        public void SetWarning(string details)
        {
            _timer.Stop();
            TitleText.Text = "Базу перевірено — потрібна увага";
            StageText.Text = "Цілісність підтверджено, але страховочну копію не створено";
            DetailText.Text = details;
            Progress.IsIndeterminate = false;
            Progress.Value = 100;
            // Only this outcome makes the close button visible from code.
            CloseButton.Visibility = Visibility.Visible;
        }

        public void SetFailure(string details)
        {
            _timer.Stop();
            TitleText.Text = "Перевірка бази виявила проблему";
            StageText.Text = "Роботу потрібно зупинити";
            DetailText.Text = details;
            Progress.IsIndeterminate = false;
            Progress.Value = 0;
        }

        public void CloseFromOwner()
        {
            Close();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            CloseFromOwner();
        }

        private void PlaceNearWorkArea()
        {
            var work = SystemParameters.WorkArea;
            // Keeps an 18-pixel margin from the bottom-right corner, clamped so the window never
            // starts left of or above the work area. For example, a 1920×1040 work area at the
            // origin and a 400×200 window give Left 1502 and Top 822.
            Left = Math.Max(work.Left, work.Right - ActualWidth - 18);
            Top = Math.Max(work.Top, work.Bottom - ActualHeight - 18);
        }
    }
}
