using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Users;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

/// <summary>
/// The key the owner must keep, and the text that tells them so:
///
/// 1. Purpose — what the key IS, in the situation where it is needed.
/// 2. Action — keep it: paper, or a photo on the cellphone, outside this PC.
/// 3. Risk — who can use a copy: anyone who has it enters as owner.
/// 4. Escape — what if it is lost: support can help, in 24 hours, Pro only.
/// </summary>
public sealed partial class RecoveryKeyPage : UsersPage
{
    public const String Purpose =
        "Con esta clave entras como propietario si olvidas tu PIN.";

    public const String KeepIt =
        "Guárdala en un lugar seguro fuera de esta PC: anotada en papel o en una foto en tu celular.";

    public const String Risk =
        "Quien tenga esta clave de recuperación puede entrar como propietario.";

    public const String IfLost =
        "Si la pierdes, el soporte puede ayudarte, pero tarda 24 horas y solo con licencia Pro comprada.";

    private readonly String _key;
    private System.Windows.Threading.DispatcherTimer? _copiedTimer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Key))]
    private Boolean isKeyShown;

    [ObservableProperty]
    private Boolean isKeyCopied;

    public override String Title => "Tu clave de recuperación";

    /// <summary>
    /// What the field displays — the real key or its mask. The point of the
    /// eye button: the owner can look before committing.
    /// </summary>
    public String Key => IsKeyShown ? _key : RecoveryKey.Mask(_key);

    /// <summary>
    /// The wait is sized from the four texts the owner must read, so changing any of them changes
    /// how long Next stays locked.
    /// </summary>
    public ButtonCountdown Next { get; } = new(
        "Siguiente",
        ReadingCountdown.Seconds(Purpose, KeepIt, Risk, IfLost));

    public IRelayCommand BackCommand { get; }

    public IRelayCommand NextCommand { get; }

    public RecoveryKeyPage(String key, Action back, Action next)
    {
        _key = key;
        BackCommand = new RelayCommand(back);
        // Next can run only after the countdown ends or is skipped.
        NextCommand = new RelayCommand(next, () => Next.IsDone);

        // NextCommand does not see the countdown by itself, so IsDone changes are forwarded to
        // refresh its enabled state.
        Next.PropertyChanged += OnCountdownChanged;
    }

    [RelayCommand]
    private void ToggleKey() => IsKeyShown = !IsKeyShown;

    [RelayCommand]
    private void CopyKey()
    {
        try
        {
            // A copy failure is logged and reported, and leaves IsKeyCopied untouched.
            Services.SecretClipboard.Copy(_key);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not copy the recovery key to the clipboard");
            System.Windows.MessageBox.Show(
                "No se pudo copiar la clave.",
                "Clave de recuperación",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        IsKeyCopied = true;
        // A second copy within two seconds replaces the pending timer, so the "copied" mark lasts
        // two seconds from the latest copy.
        _copiedTimer?.Stop();
        _copiedTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer?.Stop();
            IsKeyCopied = false;
        };
        _copiedTimer.Start();
    }

    private void OnCountdownChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ButtonCountdown.IsDone))
        {
            NextCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Both timers are stopped so none ticks after the page is left.
    /// </summary>
    public override void Close()
    {
        Next.Stop();
        _copiedTimer?.Stop();
    }
}
