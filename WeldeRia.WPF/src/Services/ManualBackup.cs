/*
 * Lets the user pick a .zip path, writes a backup there through BackupService, and reports the
 * result in a message box. It returns true only when the backup was written. The optional busy
 * callback is set only after a path is chosen.
 */
using System.Windows;
using Microsoft.Win32;

namespace WeldeRia.WPF.Services;

public static class ManualBackup
{
    public static async Task<bool> SaveAsync(BackupService backupService, Action<bool>? setBusy = null)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Guardar copia de seguridad",
            Filter = "Copia de seguridad WeldeRia (*.zip)|*.zip",
            FileName = BackupService.SuggestedFileName(),
            AddExtension = true,
            OverwritePrompt = true,
        };
        // Cancelling returns false before the busy callback is ever raised.
        if (dialog.ShowDialog() != true) return false;

        setBusy?.Invoke(true);
        try
        {
            await backupService.CreateBackupAsync(dialog.FileName);
            MessageBox.Show("La copia de seguridad se creó correctamente en:\n" + dialog.FileName,
                "Copia de seguridad", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (SettingsUnreadableException ex)
        {
            // Settings-read failures show their own message as is, while other errors get a
            // generic prefix.
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo crear la copia de seguridad.\nDetalle: " + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            // Runs on success and on failure, so the busy state is always cleared.
            setBusy?.Invoke(false);
        }
    }
}
