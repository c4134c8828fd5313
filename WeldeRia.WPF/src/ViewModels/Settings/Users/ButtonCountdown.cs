/*
 * Shows fixed text with a seconds count that drops once a second until zero, using a
 * DispatcherTimer that Start creates and that Stop or Skip release. Label and IsDone both derive
 * from SecondsLeft and are re-raised with it.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

/// <summary>
/// A button label that ticks down once a second, with a "Skip" escape hatch.
/// </summary>
public partial class ButtonCountdown : ObservableObject
{
    private readonly String _text;
    private System.Windows.Threading.DispatcherTimer? _timer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Label), nameof(IsDone))]
    private Int32 secondsLeft;

    /// <summary>
    /// With text "Next" and 3 seconds the label reads "Next (3)", then "Next (2)", and plain "Next"
    /// at zero.
    /// </summary>
    public String Label => SecondsLeft <= 0 ? _text : $"{_text} ({SecondsLeft})";

    public Boolean IsDone => SecondsLeft == 0;

    public ButtonCountdown(String text, Int32 seconds)
    {
        _text = text;
        SecondsLeft = seconds;
    }

    public void Start()
    {
        // Starting twice, or after reaching zero, does nothing, so ticks never double up.
        if (IsDone || _timer is not null)
        {
            return;
        }

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            // Clamping keeps the count from going below zero; reaching zero stops and discards the
            // timer.
            SecondsLeft = Math.Max(0, SecondsLeft - 1);
            if (IsDone)
            {
                Stop();
            }
        };
        _timer.Start();
    }

    public void Skip()
    {
        Stop();
        SecondsLeft = 0;
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }
}
