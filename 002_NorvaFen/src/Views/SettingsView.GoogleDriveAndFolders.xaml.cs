/*
 * Code-behind handlers on the settings screen for backup work: pulling the newest Google Drive
 * backup to local storage, opening the Drive folder in a browser, disconnecting the Drive account,
 * opening the local backup and data folders, and F5 and Ctrl+B shortcuts. Each button handler
 * returns early when RequirePermission returns false for its permission key. Handlers that reach
 * Drive are async void, so each one catches every exception itself and shows it in a message box
 * rather than letting it escape the event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Only downloads the backup; nothing is restored here. Refresh and RefreshGoogleStatusAsync
    /// run afterwards so the new file shows in the table, where the user can pick it for «Відновити
    /// вибрану».
    /// </summary>
    private async void DownloadGoogleButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission("backups.manage", "завантаження резервної копії з Google Drive")) return;
        try
        {
            GoogleDriveStatusText.Text = "Завантаження останньої копії...";
            var backup = await _backupService.DownloadLatestGoogleDriveBackupAsync();
            Refresh();
            await RefreshGoogleStatusAsync();
            MessageBox.Show(
                $"Останню копію Google Drive завантажено локально й перевірено.\n\n{backup.FilePath}\n\nЩоб відкотитися на неї, виберіть файл у таблиці та натисніть «Відновити вибрану».",
                "Google Drive",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The error also goes into the status text, so it stays visible after the dialog
            // closes.
            GoogleDriveStatusText.Text = "Помилка завантаження: " + ex.Message;
            MessageBox.Show(
                "Не вдалося завантажити backup із Google Drive.\n\n" + ex.Message,
                "Google Drive",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void OpenGoogleDriveButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission("backups.view", "відкриття папки резервних копій Google Drive")) return;
        try
        {
            var url = await _googleDrive.GetFolderUrlAsync();
            // UseShellExecute = true makes the URL open in the default browser; without it,
            // Process.Start would try to run the URL as a program.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Не вдалося відкрити папку Google Drive.\n\n" + ex.Message,
                "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void DisconnectGoogleButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission("backups.manage", "відключення Google Drive")) return;
        // With no stored token there is nothing to disconnect, so the confirmation dialog is
        // skipped.
        if (!_googleDrive.HasToken)
        {
            GoogleDriveStatusText.Text = "Google Drive вже від'єднано.";
            return;
        }

        // The default button is No, and any result other than Yes cancels.
        if (MessageBox.Show(
                "Від'єднати Google Drive від NorvaFen?\n\nКопії, які вже знаходяться у Google Drive, не видаляються. Автоматичне відправлення зупиниться, доки акаунт не буде підключено знову.",
                "Google Drive", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        try
        {
            // The account is disconnected before GoogleDriveEnabled is saved as false; if
            // DisconnectAsync throws, the saved setting stays unchanged.
            await _googleDrive.DisconnectAsync();
            var settings = _settingsService.Load();
            settings.GoogleDriveEnabled = false;
            _settingsService.Save(settings);
            await RefreshGoogleStatusAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Не вдалося повністю від'єднати Google Drive.\n\n" + ex.Message,
                "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFolderButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission("backups.view", "відкриття папки резервних копій")) return;
        OpenDirectory(AppPaths.BackupDirectory, "папку резервних копій");
    }

    private void OpenDataFolderButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission("backups.manage", "прямий доступ до папки робочих даних")) return;
        // The audit entry is written before the folder opens, so it is recorded even if opening
        // fails.
        SecurityAudit.SensitiveAction(_currentUser, "OpenDataDirectory", null);
        OpenDirectory(AppPaths.DataDirectory, "папку даних");
    }

    private static void OpenDirectory(string path, string description)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists; otherwise it creates it
            // so the shell always gets a real path.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Не вдалося відкрити {description}.\n\n{ex.Message}",
                "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F5 is marked handled even without the view permission, so the key never reaches other
        // controls.
        if (e.Key == Key.F5)
        {
            e.Handled = true;
            if (PermissionService.Has(_currentUser, "backups.view"))
            {
                Refresh();
                await RefreshGoogleStatusAsync();
            }
            return;
        }
        // HasFlag checks only for Control, so Ctrl+Shift+B also starts a backup.
        if (e.Key == Key.B && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            if (!PermissionService.Has(_currentUser, "backups.manage")) return;
            await CreateBackupAsync();
        }
    }
}
