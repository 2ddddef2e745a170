using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>
    /// Sign-in by login and PIN. On a new data folder the administrator has no PIN yet: the first
    /// sign-in asks for one twice and stores it.
    /// </summary>
    public sealed class LoginWindow : Window
    {
        private readonly AuthRepository _auth = new AuthRepository();
        private readonly TextBox _login = new TextBox { Margin = new Thickness(0, 4, 0, 8) };
        private readonly PasswordBox _pin = new PasswordBox { Margin = new Thickness(0, 4, 0, 8) };
        private readonly PasswordBox _repeat = new PasswordBox { Margin = new Thickness(0, 4, 0, 8) };
        private readonly TextBlock _repeatLabel = new TextBlock { Text = LocalizationService.T("Повторіть новий PIN"), Visibility = Visibility.Collapsed };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        public LoginWindow()
        {
            Title = "NorvaFen — " + LocalizationService.T("вхід");
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _repeat.Visibility = Visibility.Collapsed;
            var signIn = new Button { Content = LocalizationService.T("Увійти"), IsDefault = true, MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Right };
            signIn.Click += SignInButton_OnClick;
            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock { Text = LocalizationService.T("Логін") });
            root.Children.Add(_login);
            root.Children.Add(new TextBlock { Text = "PIN" });
            root.Children.Add(_pin);
            root.Children.Add(_repeatLabel);
            root.Children.Add(_repeat);
            root.Children.Add(signIn);
            root.Children.Add(_status);
            Content = root;
            _login.Text = ReadLastLogin();
            _login.LostFocus += (sender, args) => ShowFirstSignIn();
            Loaded += (sender, args) =>
            {
                ShowFirstSignIn();
                if (string.IsNullOrEmpty(_login.Text)) _login.Focus(); else _pin.Focus();
            };
        }

        private void ShowFirstSignIn()
        {
            bool first = _auth.NeedsInitialPin(_login.Text);
            _repeat.Visibility = _repeatLabel.Visibility = first ? Visibility.Visible : Visibility.Collapsed;
            _status.Text = first ? LocalizationService.T("Перший вхід: задайте PIN адміністратора (щонайменше 4 символи).") : string.Empty;
        }

        private void SignInButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                User user;
                if (_auth.NeedsInitialPin(_login.Text))
                {
                    if (_pin.Password != _repeat.Password)
                    {
                        _status.Text = LocalizationService.T("PIN-коди не збігаються.");
                        return;
                    }
                    user = _auth.SetInitialPin(_login.Text, _pin.Password);
                }
                else
                {
                    user = _auth.Authenticate(_login.Text, _pin.Password);
                }
                if (user == null)
                {
                    _pin.Clear();
                    _status.Text = LocalizationService.T("Невірний логін або PIN.");
                    return;
                }
                SaveLastLogin(user.Login);
                var main = new MainWindow(user);
                Application.Current.MainWindow = main;
                main.Show();
                Close();
            }
            catch (Exception exception)
            {
                _status.Text = exception.Message;
            }
        }

        private static string ReadLastLogin()
        {
            try
            {
                return File.Exists(AppPaths.LoginSettingsPath) ? File.ReadAllText(AppPaths.LoginSettingsPath).Trim() : "admin";
            }
            catch (IOException)
            {
                return "admin";
            }
        }

        private static void SaveLastLogin(string login)
        {
            try
            {
                File.WriteAllText(AppPaths.LoginSettingsPath, login ?? string.Empty);
            }
            catch (IOException)
            {
            }
        }
    }
}
