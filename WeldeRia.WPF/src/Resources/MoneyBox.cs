using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WeldeRia.Domain.Money;

namespace WeldeRia.WPF.Resources;

/// <summary>
/// Drives a <see cref="TextBox"/> as an accountant's amount box: the text is
/// <em>rendered</em> from a <see cref="decimal"/> rather than typed, so the
/// user keys bare digits and reads back a fully formatted amount in the
/// current culture.
///
/// <para>The attached property is two-way: the box pushes its committed value
/// into the bound property as digits land, and follows the property the rest of
/// the time. Declared here rather than in XAML code-behind so every amount box
/// in every window gets identical editing without repeating an event handler.</para>
///
/// <para>The number of decimal places comes from the attached
/// <c>DecimalPlaces</c> property (two by default).</para>
/// </summary>
public static class MoneyBox
{
    /// <summary>
    /// A null Amount renders as zero, since the change handler formats the value or its default.
    /// It starts on the lowest decimal so that the first bound value, zero and null included,
    /// differs from the default and attaches the handlers.
    /// </summary>
    public static readonly DependencyProperty AmountProperty =
        DependencyProperty.RegisterAttached(
            "Amount",
            typeof(decimal?),
            typeof(MoneyBox),
            new FrameworkPropertyMetadata(
                new decimal(-1, -1, -1, true, 0),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnAmountChanged));

    public static readonly DependencyProperty DecimalPlacesProperty =
        DependencyProperty.RegisterAttached(
            "DecimalPlaces", typeof(int), typeof(MoneyBox), new PropertyMetadata(2));

    private static readonly DependencyProperty IsAttachedProperty =
        DependencyProperty.RegisterAttached(
            "IsAttached", typeof(bool), typeof(MoneyBox), new PropertyMetadata(false));

    public static decimal? GetAmount(DependencyObject element) => (decimal?)element.GetValue(AmountProperty);
    /// <summary>
    /// The setter takes a non-null decimal, so code using it can never clear the amount back to
    /// null.
    /// </summary>
    public static void SetAmount(DependencyObject element, decimal value) => element.SetValue(AmountProperty, value);

    public static int GetDecimalPlaces(DependencyObject element) => (int)element.GetValue(DecimalPlacesProperty);
    public static void SetDecimalPlaces(DependencyObject element, int value) => element.SetValue(DecimalPlacesProperty, value);

    private static void OnAmountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        // The first value bound to a box attaches the editing handlers; Attach runs only once per
        // box.
        Attach(box);

        var rendered = MoneyInput.Render(((decimal?)e.NewValue).GetValueOrDefault(), FormatOf(box));
        if (box.Text == rendered) return;     // The echo of a keystroke, not a reformat.

        Write(box, rendered);
    }

    private static void Attach(TextBox box)
    {
        if ((bool)box.GetValue(IsAttachedProperty)) return;
        box.SetValue(IsAttachedProperty, true);

        box.PreviewTextInput += OnPreviewTextInput;
        box.PreviewKeyDown += OnPreviewKeyDown;
        box.GotKeyboardFocus += OnGotKeyboardFocus;
        box.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        DataObject.AddPastingHandler(box, OnPasting);
    }

    // Select-all on focus, so the first key pressed replaces a pre-filled
    // amount instead of appending to it.
    private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox box) box.SelectAll();
    }

    // A box already holding focus keeps native click-to-caret placement.
    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox box || box.IsKeyboardFocusWithin) return;
        box.Focus();
        e.Handled = true;
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox box) return;
        // All typed text is swallowed here; only digits routed through MoneyInput change the box.
        e.Handled = true;

        foreach (var c in e.Text)
        {
            // The format and entry are re-read for each character, so a multi-character
            // composition builds on each previous digit.
            var format = FormatOf(box);
            var entry = Entry(box, format);
            Set(box, MoneyInput.TypeDigit(entry, c, format));
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;

        switch (e.Key)
        {
            case Key.Back:
            case Key.Delete:
                var format = FormatOf(box);
                // Delete behaves like Backspace, because the amount is edited from its end and not
                // at the caret.
                Set(box, MoneyInput.Backspace(Entry(box, format), format));
                e.Handled = true;
                break;
            case Key.X when e.KeyboardDevice.Modifiers == ModifierKeys.Control:
                // Cut: copy the whole rendered amount, then reset the box to zero.
                box.SelectAll();
                box.Copy();
                Set(box, decimal.Zero);
                e.Handled = true;
                break;
            case Key.Space:
                // Handled here, since PreviewTextInput cannot refuse a space.
                e.Handled = true;                 // Space never reaches PreviewTextInput.
                break;
        }
    }

    private static void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox box) return;
        var text = e.DataObject.GetDataPresent(DataFormats.UnicodeText)
            ? e.DataObject.GetData(DataFormats.UnicodeText) as string
            : null;

        // Pasted text that cannot be read as an amount leaves the box unchanged; the paste is
        // cancelled either way.
        if (MoneyInput.TryReadPasted(text, FormatOf(box), out var amount))
        {
            Set(box, amount);
        }
        e.CancelCommand();                        // Never paste the formatted text verbatim.
    }

    // Replace, don't edit: once the whole rendered text is selected, the next
    // digit starts the amount fresh.
    private static decimal Entry(TextBox box, MoneyFormat format) =>
        IsAllSelected(box) ? decimal.Zero : GetAmount(box).GetValueOrDefault();

    /// <summary>
    /// A zero-length selection never counts as all selected, even when the box is empty.
    /// </summary>
    private static bool IsAllSelected(TextBox box) =>
        box.SelectionLength > 0 && box.SelectionLength == box.Text.Length;

    /// <summary>
    /// The box text is written before the amount so the change handler sees matching text and
    /// leaves the box alone.
    /// </summary>
    private static void Set(TextBox box, decimal amount)
    {
        Write(box, MoneyInput.Render(amount, FormatOf(box)));
        SetAmount(box, amount);
    }

    private static void Write(TextBox box, string text)
    {
        box.Text = text;
        // The caret stays at the end because digits always enter on the right of the amount.
        box.CaretIndex = text.Length;
    }

    private static MoneyFormat FormatOf(TextBox box) =>
        new(CultureInfo.CurrentCulture, GetDecimalPlaces(box));
}
