// Stand-in for the MaterialDesign library: switches off the fade a dialog card opens with.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Attached switch read by <see cref="DialogHost"/> on its dialog card: when false the card fades in
/// as a dialog opens. The host's template sets it to true on the card.
/// </summary>
public static class TransitionAssist
{
    /// <summary>Identifies the DisableTransitions attached property.</summary>
    public static readonly DependencyProperty DisableTransitionsProperty = DependencyProperty.RegisterAttached(
        "DisableTransitions", typeof(bool), typeof(TransitionAssist), new PropertyMetadata(false));

    /// <summary>Sets whether transitions are off on <paramref name="element"/>.</summary>
    public static void SetDisableTransitions(DependencyObject element, bool value) =>
        element.SetValue(DisableTransitionsProperty, value);

    /// <summary>Whether transitions are off on <paramref name="element"/>.</summary>
    public static bool GetDisableTransitions(DependencyObject element) =>
        (bool)element.GetValue(DisableTransitionsProperty);
}
