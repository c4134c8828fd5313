using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using WeldeRia.Domain.Cash;
using WeldeRia.WPF.Converters;

namespace WeldeRia.WPF.ViewModels.CashRegister;

/// <summary>
/// One currency's slice of the multi-currency cash-session dialogs: the editable
/// amount, its validation and labels, and — when the session is being closed — the
/// recorded reconstruction lines.
///
/// <para>
/// Every session body holds <c>CurrencyAmountItem</c>s instead of loose decimals, so
/// the opening, close and Z-closure dialogs share the same bindings, validation
/// messages and per-currency difference rule.
/// </para>
/// </summary>
public partial class CurrencyAmountItem : ObservableValidator
{
    /// <summary>
    /// Falls back to the display symbol when no main symbol is given, so a foreign difference's
    /// equivalent is always labelled with some symbol.
    /// </summary>
    private readonly string _mainSymbol;

    /// <summary>
    /// Null when no owner listens; amount changes then only refresh this item's own verdict
    /// properties.
    /// </summary>
    private readonly System.Action? _changed;

    // Selects the opening or the counted wording of the validation message.
    private readonly bool _opening;

    /// <summary>
    /// Validated on every change; a negative amount yields the opening or counted wording chosen by
    /// _opening.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(CurrencyAmountItem), nameof(ValidateAmount))]
    private decimal amount;

    /// <summary>
    /// Stays false until the amount is first changed, so an untouched box reads as not counted
    /// rather than as a count of zero.
    /// </summary>
    [ObservableProperty] private bool hasCounted;

    /// <param name="code">The ISO 4217 code, or <see langword="null" /> for the main currency.</param>
    /// <param name="symbol">
    /// The main currency's symbol, used as the label when <paramref name="code" /> is
    /// <see langword="null" />.
    /// </param>
    /// <param name="opening">
    /// <see langword="true" /> for an opening dialog (the amount is what opens the
    /// drawer), <see langword="false" /> for a close (the amount is counted cash).
    /// </param>
    /// <param name="line">The recorded reconstruction line, present when closing.</param>
    /// <param name="canViewExpectedCash">
    /// Whether the cashier may see the system's expected cash.
    /// </param>
    /// <param name="rate">
    /// The closing rate of <paramref name="code" />, present when closing — so the
    /// difference can quote its main-currency equivalent at that rate.
    /// </param>
    /// <param name="mainSymbol">The main currency's symbol, for that equivalent.</param>
    /// <param name="changed">Invoked when the entered amount changes, so the owning body re-evaluates its acceptance rule.</param>
    public CurrencyAmountItem(
        string? code,
        string symbol,
        bool opening,
        CurrencyCashLine? line = null,
        bool canViewExpectedCash = true,
        decimal? rate = null,
        string? mainSymbol = null,
        System.Action? changed = null)
    {
        _opening = opening;
        CurrencyCode = code;
        Currency = code ?? symbol;
        Line = line;
        CanViewExpectedCash = canViewExpectedCash;
        ClosingRate = rate;
        _mainSymbol = mainSymbol ?? symbol;
        _changed = changed;
        Hint = opening ? $"Monto inicial ({Currency})" : $"Efectivo contado ({Currency})";
        // The main currency keeps unsuffixed ids, so a single-currency register exposes the same
        // ids as before foreign currencies existed.
        AutomationId = code is null
            ? (opening ? "OpeningAmountBox" : "CountedAmountBox")
            : (opening ? "OpeningAmount_" : "CountedAmount_") + code;
    }

    /// <summary>
    /// <see langword="null" /> for the main currency; the ISO 4217 code otherwise.
    /// </summary>
    public string? CurrencyCode { get; }

    /// <summary>
    /// The label above the amount box, and the symbol the difference figures quote
    /// — the main symbol, or the code for a foreign currency.
    /// </summary>
    public string Currency { get; }

    /// <summary>The amount box's hint: "Monto inicial (<see cref="Currency" />)" or "Efectivo contado (<see cref="Currency" />)".</summary>
    public string Hint { get; }

    /// <summary>Where UI tests find the box — the legacy ids for the main currency, suffixed with the code for a foreign one.</summary>
    public string AutomationId { get; }

    /// <summary>
    /// The recorded reconstruction of this currency; <see langword="null" /> for an
    /// opening, which counts, expects nothing and records nothing.
    /// </summary>
    public CurrencyCashLine? Line { get; }

    /// <summary>
    /// Whether the cashier may see the system's expected cash.
    /// </summary>
    public bool CanViewExpectedCash { get; }

    /// <summary>
    /// The currency's rate in the main currency at close time — <see langword="null" /> for
    /// the main currency, on an opening and on a session whose rates predate this.
    /// </summary>
    public decimal? ClosingRate { get; }

    /// <summary>Backs the <c>[CustomValidation]</c> on <see cref="Amount" />.</summary>
    public static ValidationResult? ValidateAmount(decimal value, ValidationContext context)
    {
        // Zero is accepted; only a negative amount fails. The cast assumes validation only ever
        // runs against a CurrencyAmountItem.
        return value < 0
            ? new ValidationResult(((CurrencyAmountItem)context.ObjectInstance)._opening
                ? "El monto inicial no puede ser negativo"
                : "El monto contado no puede ser negativo")
            : ValidationResult.Success;
    }

    /// <summary>
    /// An opening has no line, so expected is 0; passing null while uncounted keeps the verdict at
    /// None until the cashier types.
    /// </summary>
    private CashCountVerdict Verdict => CashSessionTotals.Judge(Line?.ExpectedAmount ?? 0, HasCounted ? Amount : null);
    public bool IsSurplus => Verdict == CashCountVerdict.Surplus;
    public bool IsShortfall => Verdict == CashCountVerdict.Shortfall;
    public bool IsBalanced => Verdict == CashCountVerdict.Balanced;

    /// <summary>
    /// Mirrors AutomationId: unsuffixed for the main currency, suffixed with the code for a foreign
    /// one.
    /// </summary>
    public string DifferenceAutomationId => CurrencyCode is null ? "CountDifference" : "CountDifference_" + CurrencyCode;

    /// <summary>
    /// The resolved verdict as words, with the per-currency difference.
    /// </summary>
    public CultureText DifferenceText => new(provider =>
    {
        var expected = Line?.ExpectedAmount ?? 0;
        var confirmation = Verdict switch
        {
            CashCountVerdict.Surplus => "Sobrante",
            CashCountVerdict.Shortfall => "Faltante",
            CashCountVerdict.Balanced => "La caja cuadra",
            _ => "Cuenta el efectivo para ver la diferencia"
        };
        // With no count there is no difference to quote, only the prompt.
        if (Verdict == CashCountVerdict.NotCounted)
        {
            return confirmation;
        }

        // The sign is kept here for the equivalent; the quoted figure shows only its magnitude,
        // since the verdict word already says which way it went.
        var difference = CashSessionTotals.ResolveDifference(expected, Amount);
        var quoted = $"{confirmation} {Currency} {System.Math.Abs(difference).ToString("N2", provider)}";

        // The main currency quotes no equivalent — it already is what every other
        // figure means. A foreign currency quotes the main one at the rate this session
        // closed on, so what counted short (long) reads in the register's own money.
        return CurrencyCode is not null
               && CurrencyCash.DifferenceEquivalent(difference, ClosingRate) is { } equivalent
            ? $"{quoted} ({_mainSymbol} {equivalent.ToString("N2", provider)})"
            : quoted;
    });

    /// <summary>
    /// How the session is built up — the opening, every drawer's movements and the
    /// expected amount — already in words (see <see cref="CashBreakdownItem.Text" />).
    /// Empty unless this counts a close; an opening records nothing to reconcile.
    /// </summary>
    public IReadOnlyList<CashBreakdownItem> Breakdown
    {
        // Rebuilt on each read from the recorded line.
        get => Line is not null
            ? CashBreakdownItem.From(Line.Input, Currency)
            : System.Array.Empty<CashBreakdownItem>();
    }

    /// <summary>
    /// The verdict and difference are computed properties, so each must be raised by hand when the
    /// amount moves.
    /// </summary>
    partial void OnAmountChanged(decimal value)
    {
        // Any edit, even back to 0, counts as counted, so 0 then reads as a real count against the
        // expected amount.
        HasCounted = true;
        OnPropertyChanged(nameof(DifferenceText));
        OnPropertyChanged(nameof(IsSurplus));
        OnPropertyChanged(nameof(IsShortfall));
        OnPropertyChanged(nameof(IsBalanced));
        // Runs last so the owner re-checks acceptance after this item's own state is updated.
        _changed?.Invoke();
    }
}
