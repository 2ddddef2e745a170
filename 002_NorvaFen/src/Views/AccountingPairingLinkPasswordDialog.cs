/*
 * Builds in code a modal password prompt for a pairing link file, in two modes. Confirmation mode
 * adds a repeat box and a strength hint; plain mode only asks for the password. Accept requires 10
 * to 128 characters with at least one uppercase letter, one lowercase letter and one digit, then a
 * matching confirmation where required. Only then does it store the password and set DialogResult,
 * which closes the window. The caller collects the value once through TakePassword, and both
 * password boxes are cleared on close.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NorvaFen.Views;

internal sealed class AccountingPairingLinkPasswordDialog : Window
{
    private readonly PasswordBox _password = new();
    private readonly PasswordBox _confirmation = new();
    private readonly TextBlock _validation = new();
    /// <summary>
    /// Set once in the constructor; it drives the title, the height, which controls are added and
    /// whether Accept compares the two entries.
    /// </summary>
    private readonly bool _requiresConfirmation;

    internal AccountingPairingLinkPasswordDialog(bool requiresConfirmation)
    {
        _requiresConfirmation = requiresConfirmation;
        Title = requiresConfirmation
            ? "Захистити файл підключення"
            : "Відкрити файл підключення";
        Width = 500;
        // The extra 60 pixels make room for the confirmation row and the hint.
        Height = requiresConfirmation ? 380 : 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock
        {
            Text = requiresConfirmation
                ? "Задайте окремий пароль для цього .norvafen-link. Передайте файл і пароль різними каналами. Код у файлі діє приблизно 10 хвилин."
                : "Введіть пароль, який було задано в NorvaFen під час створення .norvafen-link.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 16)
        });

        root.Children.Add(Label("Пароль"));
        _password.Padding = new Thickness(7);
        _password.Margin = new Thickness(0, 5, 0, 12);
        // Matches the upper bound that Accept checks.
        _password.MaxLength = 128;
        root.Children.Add(_password);

        if (requiresConfirmation)
        {
            root.Children.Add(Label("Повторіть пароль"));
            _confirmation.Padding = new Thickness(7);
            _confirmation.Margin = new Thickness(0, 5, 0, 8);
            _confirmation.MaxLength = 128;
            root.Children.Add(_confirmation);

            var hint = new TextBlock
            {
                Text = "Не менше 10 символів; великі й малі літери та цифра.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            root.Children.Add(hint);
        }

        // Stays empty until Accept rejects an entry, then shows the reason.
        _validation.TextWrapping = TextWrapping.Wrap;
        _validation.Margin = new Thickness(0, 0, 0, 8);
        _validation.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        root.Children.Add(_validation);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // IsCancel lets Escape or this button close the dialog with a false result without running
        // Accept.
        buttons.Children.Add(new Button
        {
            Content = "Скасувати",
            IsCancel = true,
            MinWidth = 110,
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 0, 8, 0)
        });
        var accept = new Button
        {
            Content = requiresConfirmation ? "Захистити файл" : "Відкрити",
            IsDefault = true,
            MinWidth = 130,
            Padding = new Thickness(12, 7, 12, 7)
        };
        accept.Click += Accept;
        buttons.Children.Add(accept);
        root.Children.Add(buttons);

        Content = root;
        Loaded += (_, _) => _password.Focus();
    }

    /// <summary>
    /// Set only by a successful Accept; stays null when the dialog is cancelled.
    /// </summary>
    internal string? PasswordValue { get; private set; }

    /// <summary>
    /// Returns the stored password and clears the property, so a second call returns null.
    /// </summary>
    internal string? TakePassword()
    {
        var value = PasswordValue;
        PasswordValue = null;
        return value;
    }

    /// <summary>
    /// Runs on every close, whether accepted or cancelled; an accepted value has already been
    /// copied into PasswordValue.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _password.Clear();
        _confirmation.Clear();
        base.OnClosed(e);
    }

    private void Accept(object sender, RoutedEventArgs e)
    {
        var password = _password.Password ?? string.Empty;
        // For example, "abcdefgh12" fails for lacking an uppercase letter, while "Abcdefgh12"
        // passes with exactly 10 characters. The char checks also accept non-Latin letters such as
        // Cyrillic.
        if (password.Length < 10 || password.Length > 128 ||
            !password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit))
        {
            _validation.Text = "Пароль має містити щонайменше 10 символів, великі й малі літери та цифру.";
            return;
        }
        // The ordinal comparison matches only character-for-character identical entries, without
        // culture rules.
        if (_requiresConfirmation && !string.Equals(password, _confirmation.Password, StringComparison.Ordinal))
        {
            _validation.Text = "Паролі не збігаються.";
            return;
        }
        PasswordValue = password;
        // On a window opened with ShowDialog, setting DialogResult closes it and makes ShowDialog
        // return true.
        DialogResult = true;
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold
    };
}
