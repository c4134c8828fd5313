using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Users;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Users;

/// <summary>
/// The four digits shown on the keypad: the dots filling up, the one message the screen shows, and
/// the buttons.
/// </summary>
public partial class PinEntryViewModel : ObservableObject
{
    /// <summary>How many digits a PIN has.</summary>
    private const int Places = 4;

    /// <summary>What the screen does with the four digits once they are typed.</summary>
    private readonly Func<string, Task> _submit;

    /// <summary>True while the four digits are being checked.</summary>
    private bool _checking;

    /// <summary>Refreshes the throttle's wait while it lasts.</summary>
    private DispatcherTimer? _waitTimer;

    /// <summary>What the four digits make while they are being typed: the dots are read from here.</summary>
    private string _digits = string.Empty;

    /// <summary>One dot per place, filled for each digit typed.</summary>
    [ObservableProperty]
    private IReadOnlyList<bool> dots = new bool[Places];

    /// <summary>The single message under the keypad: a mistake or the wait.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string error = string.Empty;

    /// <summary>Whether the message has text to show.</summary>
    public bool HasError => Error.Length > 0;

    /// <summary>Off while the screen has the user waiting.</summary>
    [ObservableProperty]
    private bool isEnabled = true;

    /// <param name="submit">What the screen does with four digits.</param>
    public PinEntryViewModel(Func<string, Task> submit)
    {
        _submit = submit;
    }

    /// <summary>
    /// Adds the digit a keypad button carries. The fourth one checks the PIN. Anything but a
    /// single digit is ignored.
    /// </summary>
    [RelayCommand]
    private async Task Press(string digit)
    {
        // Input is refused while waiting, while a check is running, or once four digits are in: a
        // fast fifth press cannot start a second check or lengthen the PIN.
        if (!IsEnabled || _checking || _digits.Length >= Places ||
            digit is null || digit.Length != 1 || !char.IsAsciiDigit(digit[0]))
        {
            return;
        }

        // A new digit hides the last mistake, so the message never outlives the PIN it was about.
        Error = string.Empty;
        SetDigits(_digits + digit);
        if (_digits.Length < Places)
        {
            return;
        }

        // The flag is cleared in finally, so a failing submit still leaves the keypad able to take
        // digits.
        _checking = true;
        try
        {
            await _submit(_digits);
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>The backspace button: only while the screen is taking digits.</summary>
    [RelayCommand]
    private void Erase()
    {
        // Erasing during a check would change the digits the submit is already working on.
        if (!IsEnabled || _checking || _digits.Length == 0)
        {
            return;
        }

        SetDigits(_digits[..^1]);
    }

    /// <summary>Empties the four places: used after each answer and when the screen comes back.</summary>
    public void Clear() => SetDigits(string.Empty);

    /// <summary>
    /// Shows the throttle's wait on the same message a mistake uses, and keeps the keypad off for
    /// as long as it lasts. Refreshes itself, so the keypad comes back on when the wait is over.
    /// </summary>
    public void ShowWait(Func<TimeSpan> left)
    {
        Clear();
        _waitTimer?.Stop();
        _waitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _waitTimer.Tick += (_, _) => ShowWaitCore();
        ShowWaitCore();

        // The first call already settles the state: a wait already over leaves the keypad on and
        // the timer is never started.
        if (!IsEnabled)
        {
            _waitTimer.Start();
        }

        void ShowWaitCore()
        {
            var remaining = left();
            // Zero or less means the wait has run out: the timer stops and the keypad and message
            // come back together.
            if (remaining <= TimeSpan.Zero)
            {
                _waitTimer?.Stop();
                IsEnabled = true;
                Error = string.Empty;
                return;
            }

            IsEnabled = false;
            Error = SignInThrottle.DescribeWait(remaining);
        }
    }

    /// <summary>
    /// Shows the outcome of a check: the mistake, for a wrong PIN, and the throttle's wait when
    /// there have been too many.
    /// </summary>
    public void Show(PinCheck check, Func<TimeSpan> waitLeft)
    {
        // The dots empty after every answer, right or wrong, so the next try starts from the first
        // place.
        Clear();

        switch (check)
        {
            case PinCheck.Wrong:
                Error = "PIN incorrecto";
                break;

            case PinCheck.Locked:
            case PinCheck.MustWait:
                ShowWait(waitLeft);
                break;
        }
    }

    /// <summary>Lets the throttle's clock go: a screen does this when it stops showing the keypad.</summary>
    public void Stop() => _waitTimer?.Stop();

    /// <summary>Remembers the digits and rebuilds the dots that stand for them.</summary>
    private void SetDigits(string digits)
    {
        _digits = digits;
        // Always four dots: with "12" typed, they read true, true, false, false.
        Dots = Enumerable.Range(0, Places).Select(index => index < digits.Length).ToArray();
    }
}
