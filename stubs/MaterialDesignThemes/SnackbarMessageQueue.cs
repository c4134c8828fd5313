// Stand-in for the MaterialDesign library: the messages a Snackbar shows one after another.
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Messages for the loaded <see cref="Snackbar"/> whose MessageQueue this is: each shows for its
/// duration, or until its action button is pressed, then the next. Use from the UI thread.
/// </summary>
public class SnackbarMessageQueue
{
    private readonly TimeSpan _duration;
    private readonly LinkedList<SnackbarMessage> _pending = new();
    private Snackbar? _snackbar;
    private SnackbarMessage? _showing;
    private DispatcherTimer? _timer;

    /// <summary>Creates a queue whose messages show for three seconds.</summary>
    public SnackbarMessageQueue() : this(TimeSpan.FromSeconds(3)) { }

    /// <summary>Creates a queue whose messages show for <paramref name="messageDuration"/> unless overridden.</summary>
    public SnackbarMessageQueue(TimeSpan messageDuration) => _duration = messageDuration;

    /// <summary>Queues <paramref name="content"/> unless the same content is already waiting or showing.</summary>
    public void Enqueue(object content) => Enqueue(content, null, null, null, false, false);

    /// <summary>
    /// Queues <paramref name="content"/> with an action button showing <paramref name="actionContent"/> (none if null);
    /// pressing it dismisses the message and runs <paramref name="actionHandler"/> with <paramref name="actionArgument"/>.
    /// <paramref name="promote"/> puts it ahead of those waiting; <paramref name="neverConsiderToBeDuplicate"/> queues it
    /// even if the same content is waiting or showing; <paramref name="durationOverride"/> replaces the queue's duration.
    /// </summary>
    public void Enqueue(object content, object? actionContent, Action<object?>? actionHandler, object? actionArgument,
        bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (!neverConsiderToBeDuplicate && (Equals(_showing?.Content, content) || _pending.Any(m => Equals(m.Content, content))))
            return;
        var message = new SnackbarMessage(content, actionContent, actionHandler, actionArgument, durationOverride ?? _duration);
        if (promote) _pending.AddFirst(message);
        else _pending.AddLast(message);
        ShowNext();
    }

    /// <summary>Drops the waiting messages and takes down the one showing.</summary>
    public void Clear()
    {
        _pending.Clear();
        Dismiss();
    }

    internal void Attach(Snackbar snackbar)
    {
        if (_snackbar == snackbar) return;
        Detach(_snackbar);
        _snackbar = snackbar;
        ShowNext();
    }

    /// <summary>The message showing on <paramref name="snackbar"/> goes back to the front of the queue.</summary>
    internal void Detach(Snackbar? snackbar)
    {
        if (snackbar is null || _snackbar != snackbar) return;
        _timer?.Stop();
        if (_showing is not null) _pending.AddFirst(_showing);
        _showing = null;
        _snackbar = null;
        snackbar.Display(null);
    }

    internal void OnActionPressed()
    {
        var message = _showing;
        Dismiss();
        message?.ActionHandler?.Invoke(message.ActionArgument);
    }

    private void Dismiss()
    {
        _timer?.Stop();
        if (_showing is null) return;
        _showing = null;
        _snackbar?.Display(null);
        ShowNext();
    }

    private void ShowNext()
    {
        if (_showing is not null || _snackbar is null || _pending.First is not { } first) return;
        _pending.RemoveFirst();
        _showing = first.Value;
        _snackbar.Display(_showing);
        if (_timer?.Dispatcher != _snackbar.Dispatcher)
        {
            _timer = new DispatcherTimer(DispatcherPriority.Normal, _snackbar.Dispatcher);
            _timer.Tick += (_, _) => Dismiss();
        }
        // A DispatcherTimer takes at most int.MaxValue milliseconds (about 24 days).
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(_showing.Duration.TotalMilliseconds, 1, int.MaxValue));
        _timer.Start();
    }
}

/// <summary>One queued message.</summary>
internal sealed record SnackbarMessage(object Content, object? ActionContent, Action<object?>? ActionHandler,
    object? ActionArgument, TimeSpan Duration);
