/*
 * Runs one automatic backup for a progress dialog and turns the result into Saved, Cancelled or
 * Failed. RunAsync may wait first, then awaits the service. Both the wait and the service share
 * one token source. The Cancel command signals that source and sets IsCancelling, which disables
 * the command through CanCancel. The onClosing flag only picks the displayed texts and cancel
 * label.
 */
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels;

public partial class AutoBackupProgressViewModel(AutoBackupService service, bool onClosing)
    : ObservableObject
{
    private readonly CancellationTokenSource _cancellation = new();

    public string Title { get; } = onClosing
        ? "Guardando la copia de seguridad antes de cerrar"
        : "Haciendo la copia de seguridad";

    public string Folder { get; } = service.Folder;
    public string Notice { get; } = onClosing
        ? "WeldeRia se cerrará cuando la copia esté guardada."
        : "Mientras tanto no se puede vender. No cierres WeldeRia.";

    public string CancelLabel { get; } = onClosing ? "CERRAR SIN COPIA" : "CANCELAR";
    public string? SavedTo { get; private set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool isCancelling;

    public async Task<AutoBackupOutcome> RunAsync(
        System.TimeSpan startDelay = default)
    {
        try
        {
            if (startDelay > System.TimeSpan.Zero)
                await Task.Delay(startDelay, _cancellation.Token);

            SavedTo = await service.RunAsync(_cancellation.Token);
            return AutoBackupOutcome.Saved;
        }
        catch (System.OperationCanceledException)
        {
            // A cancel during the start delay or the service run ends here, and SavedTo stays
            // null.
            return AutoBackupOutcome.Cancelled;
        }
        catch (System.Exception exception)
        {
            // Any other exception goes to the service to record and comes back as Failed instead
            // of being rethrown.
            service.RecordFailure(exception);
            return AutoBackupOutcome.Failed;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        IsCancelling = true;
        _cancellation.Cancel();
    }

    private bool CanCancel() => !IsCancelling;
}
