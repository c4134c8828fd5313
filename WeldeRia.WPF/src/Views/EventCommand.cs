using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace WeldeRia.WPF.Views;

/// <summary>
/// Fires a command when an element raises an event, for the view-model commands that only a view
/// event starts (a screen's Loaded, search-as-you-type on TextChanged, a click on a suggestion):
/// <c>views:EventCommand.Event="Loaded" views:EventCommand.Command="{Binding LoadCommand}"</c>.
/// The command receives <see cref="CommandParameterProperty"/>, and is skipped while it can't run.
/// </summary>
public static class EventCommand
{
    /// <summary>The name of the element's event that fires the command.</summary>
    public static readonly DependencyProperty EventProperty = DependencyProperty.RegisterAttached(
        "Event", typeof(string), typeof(EventCommand), new PropertyMetadata(null, OnEventChanged));

    /// <summary>The command fired.</summary>
    public static readonly DependencyProperty CommandProperty = DependencyProperty.RegisterAttached(
        "Command", typeof(ICommand), typeof(EventCommand), new PropertyMetadata(null));

    /// <summary>What the command receives.</summary>
    public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.RegisterAttached(
        "CommandParameter", typeof(object), typeof(EventCommand), new PropertyMetadata(null));

    public static string? GetEvent(DependencyObject element) => (string?)element.GetValue(EventProperty);
    public static void SetEvent(DependencyObject element, string? value) => element.SetValue(EventProperty, value);
    public static ICommand? GetCommand(DependencyObject element) => (ICommand?)element.GetValue(CommandProperty);
    public static void SetCommand(DependencyObject element, ICommand? value) => element.SetValue(CommandProperty, value);
    public static object? GetCommandParameter(DependencyObject element) => element.GetValue(CommandParameterProperty);
    public static void SetCommandParameter(DependencyObject element, object? value) => element.SetValue(CommandParameterProperty, value);

    private static readonly MethodInfo FireMethod =
        typeof(EventCommand).GetMethod(nameof(Fire), BindingFlags.NonPublic | BindingFlags.Static)!;

    private static void OnEventChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not string name || element.GetType().GetEvent(name) is not { } info)
            return;

        // A handler of the event's own delegate type, bound to the element, forwards to Fire.
        var handler = Delegate.CreateDelegate(info.EventHandlerType!, element, FireMethod);
        info.AddEventHandler(element, handler);
    }

    private static void Fire(DependencyObject element, object sender, EventArgs args)
    {
        var command = GetCommand(element);
        var parameter = GetCommandParameter(element);
        if (command?.CanExecute(parameter) == true)
            command.Execute(parameter);
    }
}
