using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>Sign-in by login and PIN; a clean database has the account Адмін / 0000.</summary>
    public sealed class LoginWindow : Window
    {
        private readonly AuthRepository _auth = new AuthRepository();
        private readonly TextBox _login = new TextBox { Margin = new Thickness(0, 4, 0, 8) };
        private readonly PasswordBox _pin = new PasswordBox { Margin = new Thickness(0, 4, 0, 8) };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        public LoginWindow()
        {
            Title = "NorvaFen — " + LocalizationService.T("вхід");
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var signIn = new Button { Content = LocalizationService.T("Увійти"), IsDefault = true, MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Right };
            signIn.Click += SignInButton_OnClick;
            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock { Text = LocalizationService.T("Логін") });
            root.Children.Add(_login);
            root.Children.Add(new TextBlock { Text = "PIN" });
            root.Children.Add(_pin);
            root.Children.Add(signIn);
            root.Children.Add(_status);
            Content = root;
            _login.Text = ReadLastLogin();
            Loaded += (sender, args) => { if (string.IsNullOrEmpty(_login.Text)) _login.Focus(); else _pin.Focus(); };
        }

        private void SignInButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                User user = _auth.Authenticate(_login.Text, _pin.Password);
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
                return File.Exists(AppPaths.LoginSettingsPath) ? File.ReadAllText(AppPaths.LoginSettingsPath).Trim() : "Адмін";
            }
            catch (IOException)
            {
                return "Адмін";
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
