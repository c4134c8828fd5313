// Stand-in for the MaterialDesign library: a host that shows one dialog at a time over its content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Hosts a window's content and shows at most one dialog over it, in the template part
/// PART_PopupContentElement. The static members find the loaded host by its <see cref="Identifier"/>.
/// </summary>
public class DialogHost : ContentControl
{
    private static readonly List<DialogHost> LoadedHosts = [];
    private DialogSession? _session;
    private IInputElement? _focusBefore;

    /// <summary>Identifies <see cref="Identifier"/>.</summary>
    public static readonly DependencyProperty IdentifierProperty =
        DependencyProperty.Register(nameof(Identifier), typeof(object), typeof(DialogHost));

    private static readonly DependencyPropertyKey IsOpenKey =
        DependencyProperty.RegisterReadOnly(nameof(IsOpen), typeof(bool), typeof(DialogHost), new PropertyMetadata(false));

    /// <summary>Identifies <see cref="IsOpen"/>.</summary>
    public static readonly DependencyProperty IsOpenProperty = IsOpenKey.DependencyProperty;

    private static readonly DependencyPropertyKey DialogContentKey =
        DependencyProperty.RegisterReadOnly(nameof(DialogContent), typeof(object), typeof(DialogHost), new PropertyMetadata());

    /// <summary>Identifies <see cref="DialogContent"/>.</summary>
    public static readonly DependencyProperty DialogContentProperty = DialogContentKey.DependencyProperty;

    /// <summary>Identifies <see cref="DialogOpened"/>.</summary>
    public static readonly RoutedEvent DialogOpenedEvent = EventManager.RegisterRoutedEvent(
        nameof(DialogOpened), RoutingStrategy.Bubble, typeof(DialogOpenedEventHandler), typeof(DialogHost));

    /// <summary>Closes the dialog of the host it reaches; its parameter becomes the result of the pending Show.</summary>
    public static readonly RoutedCommand CloseDialogCommand = new(nameof(CloseDialogCommand), typeof(DialogHost));

    static DialogHost() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));

    /// <summary>Creates a host; the static members find it while it is loaded.</summary>
    public DialogHost()
    {
        Loaded += (_, _) => { if (!LoadedHosts.Contains(this)) LoadedHosts.Add(this); };
        Unloaded += (_, _) => LoadedHosts.Remove(this);
        CommandBindings.Add(new CommandBinding(CloseDialogCommand,
            (_, e) => { _session?.Close(e.Parameter); e.Handled = true; },
            (_, e) => { e.CanExecute = _session is not null; e.Handled = true; }));
    }

    /// <summary>The name the static members find this host by, e.g. "RootDialog".</summary>
    public object? Identifier
    {
        get => GetValue(IdentifierProperty);
        set => SetValue(IdentifierProperty, value);
    }

    /// <summary>Whether a dialog is showing.</summary>
    public bool IsOpen => (bool)GetValue(IsOpenProperty);

    /// <summary>The content of the dialog showing, or null.</summary>
    public object? DialogContent => GetValue(DialogContentProperty);

    /// <summary>Raised once a dialog's content is on this host.</summary>
    public event DialogOpenedEventHandler DialogOpened
    {
        add => AddHandler(DialogOpenedEvent, value);
        remove => RemoveHandler(DialogOpenedEvent, value);
    }

    /// <summary>Shows <paramref name="content"/> on the host named <paramref name="dialogIdentifier"/>.</summary>
    /// <returns>Completes when the dialog closes, with the close parameter (null if none).</returns>
    /// <exception cref="InvalidOperationException">No such host is loaded, or it already shows a dialog.</exception>
    public static Task<object?> Show(object content, object dialogIdentifier) => Show(content, dialogIdentifier, null);

    /// <summary>As <see cref="Show(object, object)"/>, calling <paramref name="openedEventHandler"/> once the dialog shows.</summary>
    public static Task<object?> Show(object content, object dialogIdentifier, DialogOpenedEventHandler? openedEventHandler)
    {
        var host = Find(dialogIdentifier)
            ?? throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{dialogIdentifier}'.");
        if (host._session is not null)
            throw new InvalidOperationException($"DialogHost '{dialogIdentifier}' already shows a dialog.");

        var session = new DialogSession(host, content);
        host._session = session;
        host._focusBefore = Keyboard.FocusedElement;
        host.SetValue(DialogContentKey, content);
        host.SetValue(IsOpenKey, true);
        CommandManager.InvalidateRequerySuggested();
        if (host.GetTemplateChild("PART_PopupContentElement") is UIElement card && !TransitionAssist.GetDisableTransitions(card))
            card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));

        var args = new DialogOpenedEventArgs(session, DialogOpenedEvent);
        host.RaiseEvent(args);
        if (!session.IsEnded) openedEventHandler?.Invoke(host, args);
        return session.Result;
    }

    /// <summary>Closes the dialog on the host named <paramref name="dialogIdentifier"/>; its Show returns null.</summary>
    /// <returns>False when no dialog was open there.</returns>
    public static bool Close(object dialogIdentifier) => Close(dialogIdentifier, null);

    /// <summary>Closes the dialog on the host named <paramref name="dialogIdentifier"/>; its Show returns <paramref name="parameter"/>.</summary>
    /// <returns>False when no dialog was open there.</returns>
    public static bool Close(object dialogIdentifier, object? parameter)
    {
        if (Find(dialogIdentifier)?._session is not { } session) return false;
        session.Close(parameter);
        return true;
    }

    /// <summary>Whether the host named <paramref name="dialogIdentifier"/> is loaded and shows a dialog.</summary>
    public static bool IsDialogOpen(object dialogIdentifier) => Find(dialogIdentifier)?._session is not null;

    /// <summary>The open dialog's session on the host named <paramref name="dialogIdentifier"/>, or null.</summary>
    public static DialogSession? GetDialogSession(object dialogIdentifier) => Find(dialogIdentifier)?._session;

    private static DialogHost? Find(object dialogIdentifier) =>
        LoadedHosts.LastOrDefault(h => Equals(h.Identifier, dialogIdentifier));

    /// <summary>Called by the session: shows its new content.</summary>
    internal void ShowContent(object content) => SetValue(DialogContentKey, content);

    /// <summary>Called by the session as it ends: takes the dialog off.</summary>
    internal void End(DialogSession session)
    {
        if (_session != session) return;
        _session = null;
        SetValue(IsOpenKey, false);
        SetValue(DialogContentKey, null);
        CommandManager.InvalidateRequerySuggested();
        // Focus goes back where it was before the dialog, unless something visible has taken it since.
        if (_focusBefore is { } before)
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (Keyboard.FocusedElement is not UIElement { IsVisible: true, IsEnabled: true }) before.Focus();
            });
        _focusBefore = null;
    }
}
