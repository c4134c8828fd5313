using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.Resources;

/// <summary>
/// Two-way attached property that keeps a <see cref="TextBox"/> and a nullable
/// <see cref="decimal"/> in sync on every keystroke, so the bound quantity is
/// never left at a stale value while the box still has focus.
///
/// <para><b>Round-trip rules.</b> Reformatting the box on every incoming number
/// would re-pad <c>"5"</c> to <c>"5.000"</c> between keystrokes and drag the
/// caret to the end mid-edit. So the text handler writes the parsed
/// <em>text</em> into the source and raises a private flag; the reflected
/// change sees the flag and returns before touching the box. Changes that do
/// not originate from the text — a value set from code, or a clear — fall
/// through to the reformat path and land in the box.</para>
/// </summary>
public static class QuantityBox
{
    // Starts on the lowest decimal so that the first bound value, zero and
    // null included, differs from the default and attaches the handlers.
    public static readonly DependencyProperty QuantityProperty =
        DependencyProperty.RegisterAttached(
            "Quantity",
            typeof(decimal?),
            typeof(QuantityBox),
            new FrameworkPropertyMetadata(
                new decimal(-1, -1, -1, true, 0),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnQuantityChanged));

    /// <summary>
    /// Zero decimal places by default, so a quantity box accepts whole numbers unless told
    /// otherwise.
    /// </summary>
    public static readonly DependencyProperty DecimalPlacesProperty =
        DependencyProperty.RegisterAttached(
            "DecimalPlaces", typeof(int), typeof(QuantityBox), new PropertyMetadata(0));

    private static readonly DependencyProperty IsAttachedProperty =
        DependencyProperty.RegisterAttached(
            "IsAttached", typeof(bool), typeof(QuantityBox), new PropertyMetadata(false));

    // Guard against the round-trip above: set while the box writes its own
    // parsed text into the property.
    private static readonly DependencyProperty IsWritingProperty =
        DependencyProperty.RegisterAttached(
            "IsWriting", typeof(bool), typeof(QuantityBox), new PropertyMetadata(false));

    public static decimal? GetQuantity(DependencyObject element) => (decimal?)element.GetValue(QuantityProperty);
    public static void SetQuantity(DependencyObject element, decimal? value) => element.SetValue(QuantityProperty, value);

    public static int GetDecimalPlaces(DependencyObject element) => (int)element.GetValue(DecimalPlacesProperty);
    public static void SetDecimalPlaces(DependencyObject element, int value) => element.SetValue(DecimalPlacesProperty, value);

    private static void OnQuantityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;

        Attach(box);

        // While the box is writing its own parse the reformat is skipped, keeping partial text
        // such as "1." and the caret in place.
        if ((bool)box.GetValue(IsWritingProperty)) return;

        var incoming = (decimal?)e.NewValue;

        // A direct string comparison would reject a value the box already
        // shows in another form, for example "1.5" against "1.50", so the
        // parsed numbers are compared.
        if (QuantityInput.Parse(box.Text) == incoming) return;

        // Values from code are rendered with up to 28 fraction digits; a null clears the box.
        box.Text = incoming is null ? string.Empty : QuantityInput.Render(incoming.Value, 28, CultureInfo.CurrentCulture);
        box.CaretIndex = box.Text.Length;
    }

    private static void Attach(TextBox box)
    {
        if ((bool)box.GetValue(IsAttachedProperty)) return;
        box.SetValue(IsAttachedProperty, true);

        box.PreviewTextInput += OnPreviewTextInput;
        box.PreviewKeyDown += OnPreviewKeyDown;
        box.TextChanged += OnTextChanged;
        box.GotKeyboardFocus += OnGotKeyboardFocus;
        box.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        DataObject.AddPastingHandler(box, OnPasting);
    }

    // Select-all on focus, so the first digit typed replaces a pre-filled
    // quantity instead of appending to it.
    private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox box) box.SelectAll();
    }

    // A box already focused keeps its native click-to-caret behaviour, so a
    // digit can be corrected in the middle rather than retyped.
    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox box || box.IsKeyboardFocusWithin) return;
        box.Focus();
        e.Handled = true;
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox box) return;

        var proposed = Proposed(box, e.Text);
        // The check runs on the text as it would look after the keystroke, replacing the
        // selection, and refuses it if the result is not acceptable.
        if (!QuantityInput.IsAcceptable(proposed, GetDecimalPlaces(box))) e.Handled = true;
    }

    // Space never reaches PreviewTextInput, so it is refused here.
    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Space) e.Handled = true;
    }

    private static void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox box) return;

        var text = e.DataObject.GetDataPresent(DataFormats.UnicodeText)
            ? e.DataObject.GetData(DataFormats.UnicodeText) as string
            : null;

        // A paste is trimmed and checked the same way; a non-text or unacceptable clipboard entry
        // is refused outright.
        if (text is null || !QuantityInput.IsAcceptable(Proposed(box, text.Trim()), GetDecimalPlaces(box))) e.CancelCommand();
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox box) return;

        // The flag is always reset in finally, so an exception in the parse cannot leave the box
        // deaf to later values.
        box.SetValue(IsWritingProperty, true);
        try
        {
            SetQuantity(box, QuantityInput.Parse(box.Text));
        }
        finally
        {
            box.SetValue(IsWritingProperty, false);
        }
    }

    /// <summary>
    /// The selected range is removed first, then the input goes at its start, e.g. "12|3|4" plus
    /// "9" gives "1294".
    /// </summary>
    private static string Proposed(TextBox box, string input) =>
        box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, input);
}
