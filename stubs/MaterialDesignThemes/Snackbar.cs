// Stand-in for the MaterialDesign library: the bar that shows a SnackbarMessageQueue's messages.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MaterialDesignThemes.Wpf;

/// <summary>Shows the messages of its <see cref="MessageQueue"/> one at a time while loaded.</summary>
public class Snackbar : Control
{
    private ButtonBase? _actionButton;

    /// <summary>Identifies <see cref="MessageQueue"/>.</summary>
    public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
        nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar), new PropertyMetadata(null, (d, e) =>
        {
            var snackbar = (Snackbar)d;
            (e.OldValue as SnackbarMessageQueue)?.Detach(snackbar);
            if (snackbar.IsLoaded) (e.NewValue as SnackbarMessageQueue)?.Attach(snackbar);
        }));

    private static readonly DependencyPropertyKey IsActiveKey =
        DependencyProperty.RegisterReadOnly(nameof(IsActive), typeof(bool), typeof(Snackbar), new PropertyMetadata(false));

    /// <summary>Identifies <see cref="IsActive"/>.</summary>
    public static readonly DependencyProperty IsActiveProperty = IsActiveKey.DependencyProperty;

    private static readonly DependencyPropertyKey MessageKey =
        DependencyProperty.RegisterReadOnly(nameof(Message), typeof(object), typeof(Snackbar), new PropertyMetadata());

    /// <summary>Identifies <see cref="Message"/>.</summary>
    public static readonly DependencyProperty MessageProperty = MessageKey.DependencyProperty;

    private static readonly DependencyPropertyKey ActionContentKey =
        DependencyProperty.RegisterReadOnly(nameof(ActionContent), typeof(object), typeof(Snackbar), new PropertyMetadata());

    /// <summary>Identifies <see cref="ActionContent"/>.</summary>
    public static readonly DependencyProperty ActionContentProperty = ActionContentKey.DependencyProperty;

    static Snackbar() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));

    /// <summary>Creates a snackbar; it takes messages from its queue only while loaded.</summary>
    public Snackbar()
    {
        Loaded += (_, _) => MessageQueue?.Attach(this);
        Unloaded += (_, _) => MessageQueue?.Detach(this);
    }

    /// <summary>The queue whose messages this shows.</summary>
    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }

    /// <summary>Whether a message is showing.</summary>
    public bool IsActive => (bool)GetValue(IsActiveProperty);

    /// <summary>The message showing, or null.</summary>
    public object? Message => GetValue(MessageProperty);

    /// <summary>The action button's content for the message showing; null for no button.</summary>
    public object? ActionContent => GetValue(ActionContentProperty);

    /// <inheritdoc />
    public override void OnApplyTemplate()
    {
        if (_actionButton is not null) _actionButton.Click -= OnActionClick;
        base.OnApplyTemplate();
        _actionButton = GetTemplateChild("PART_ActionButton") as ButtonBase;
        if (_actionButton is not null) _actionButton.Click += OnActionClick;
    }

    /// <summary>Called by the queue: shows <paramref name="message"/>, or nothing.</summary>
    internal void Display(SnackbarMessage? message)
    {
        SetValue(MessageKey, message?.Content);
        SetValue(ActionContentKey, message?.ActionContent);
        SetValue(IsActiveKey, message is not null);
    }

    private void OnActionClick(object sender, RoutedEventArgs e) => MessageQueue?.OnActionPressed();
}
