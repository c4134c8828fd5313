// Stand-in for the MaterialDesign library: the open dialog's session and the opened event.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

/// <summary>One dialog on a <see cref="DialogHost"/>, from Show until it closes.</summary>
public sealed class DialogSession
{
    private readonly DialogHost _host;
    private readonly TaskCompletionSource<object?> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal DialogSession(DialogHost host, object content) => (_host, Content) = (host, content);

    /// <summary>The content the dialog shows now.</summary>
    public object? Content { get; private set; }

    /// <summary>Whether the dialog has closed.</summary>
    public bool IsEnded { get; private set; }

    internal Task<object?> Result => _result.Task;

    /// <summary>Shows <paramref name="content"/> instead, keeping the dialog (and its Show) open.</summary>
    /// <exception cref="InvalidOperationException">The dialog has closed.</exception>
    public void UpdateContent(object content)
    {
        ThrowIfEnded();
        Content = content;
        _host.ShowContent(content);
    }

    /// <summary>Closes the dialog; its Show returns null.</summary>
    /// <exception cref="InvalidOperationException">The dialog has already closed.</exception>
    public void Close() => Close(null);

    internal void Close(object? parameter)
    {
        ThrowIfEnded();
        IsEnded = true;
        _host.End(this);
        _result.TrySetResult(parameter);
    }

    private void ThrowIfEnded()
    {
        if (IsEnded) throw new InvalidOperationException("The dialog session has ended.");
    }
}

/// <summary>Handles <see cref="DialogHost.DialogOpened"/>.</summary>
public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

/// <summary>Data of <see cref="DialogHost.DialogOpened"/>.</summary>
public sealed class DialogOpenedEventArgs(DialogSession session, RoutedEvent routedEvent) : RoutedEventArgs(routedEvent)
{
    /// <summary>The session just opened.</summary>
    public DialogSession Session { get; } = session;

    /// <inheritdoc />
    protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget) =>
        ((DialogOpenedEventHandler)genericHandler)(genericTarget, this);
}
