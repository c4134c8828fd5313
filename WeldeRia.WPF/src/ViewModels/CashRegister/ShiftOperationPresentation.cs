using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Sales;
using WeldeRia.Domain.Users;
using WeldeRia.WPF.Services;


namespace WeldeRia.WPF.ViewModels.CashRegister;


/// <summary>Presentación de las operaciones de turno compartida por <c>HistoryWindow</c> y el editor de turnos.</summary>
public static class ShiftOperationPresentation
{
    /// <summary>Mensaje vacío que corresponda a por qué no hay movimientos visibles. Nulo si sí los hay.</summary>
    public static string EmptyMessage(int operationCount, int displayedCount)
        => ShiftOperations.Judge(operationCount, displayedCount) switch
        {
            ShiftOperationsEmptiness.NothingHappened => "Este turno no registra operaciones",
            ShiftOperationsEmptiness.NothingInCash => "Ninguna operación de este turno movió efectivo",
            _ => null,
        };

    /// <param name="users">
    /// Nombres del usuario del movimiento y del supervisor que lo autorizó. Opcional: sin él el
    /// usuario y la autorización quedan vacíos.
    /// </param>
    public static ShiftOperationItem ToItem(ShiftOperation operation,
                                            UserDirectory? users = null,
                                            string? mainSymbol = null)
    {
        string? authorizer = users?.NameOf(operation.AuthorizedById);

        return new ShiftOperationItem
        {
            UserName = users?.Describe(operation.UserId) ?? string.Empty,
            // Without a directory, or when the name lookup gives null, the authorization text stays
            // empty.
            AuthorizedText = authorizer is null ? string.Empty : $"autorizó {authorizer}",

            // Marking the value as UTC makes ToLocalTime always convert it, even if it arrives tagged
            // as local; a local-tagged value would otherwise come back unchanged.
            OccurredAtLocal = DateTime.SpecifyKind(operation.OccurredAtUtc, DateTimeKind.Utc).ToLocalTime(),
            KindLabel = KindLabel(operation.Kind),
            MethodLabel = MethodLabel(operation),

            // El signo sigue a la dirección, no al importe.
            SignedAmount = operation.Kind == ShiftOperationKind.DrawerOpened
                ? null
                : ShiftOperations.IsOutgoing(operation.Kind) ? -operation.Amount : operation.Amount,

            MovesCash = ShiftOperations.MovesCash(operation),

            // Without an explicit symbol, the row falls back to the shared main symbol; the notes
            // below use the same fallback.
            MainSymbol = mainSymbol ?? MoneyDisplayService.MainSymbol,
            CurrencyCode = operation.CurrencyCode,
            ExchangeRate = operation.ExchangeRate,
            Detail = operation.Detail,

            DetailNotesText = DescribeNotes(operation, mainSymbol ?? MoneyDisplayService.MainSymbol),
        };
    }

    /// <summary>
    /// The notes are built later for each format provider, so the numbers follow the culture in use
    /// when the row is shown, not when it was created.
    /// </summary>
    private static Converters.CultureText DescribeNotes(ShiftOperation operation, string mainSymbol)
        => new(provider =>
        {
            // There are at most two notes: the exchange rate and the rounding.
            List<string> parts = new(2);

            // The rate note needs both a rate and a currency code; if either is missing, no rate
            // note is written.
            if (operation.ExchangeRate is { } rate && operation.CurrencyCode is { } code)
            {
                parts.Add(ForeignMoney.RateLabel(code, rate, mainSymbol, provider));
            }

            // Zero rounding adds no note. With no parts at all, the join gives an empty string.
            if (operation.CashRounding is not 0m)
            {
                parts.Add($"Redondeo {CashRounding.Signed(operation.CashRounding, provider, mainSymbol)}");
            }

            return string.Join(" · ", parts);
        });

    private static string KindLabel(ShiftOperationKind kind) => kind switch
    {
        ShiftOperationKind.Sale => "Venta",
        ShiftOperationKind.CustomerPayment => "Abono",
        ShiftOperationKind.CashIn => "Ingreso",
        ShiftOperationKind.CashOut => "Retiro",
        ShiftOperationKind.Refund => "Devolución",
        ShiftOperationKind.DrawerOpened => "Cajón",
        ShiftOperationKind.ChangeForForeignPayment => "Vuelto",
        _ => "Retiro",
    };

    private static string MethodLabel(ShiftOperation operation)
    {
        // Deposits and withdrawals always show as cash, whatever payment method is stored on them.
        if (operation.Kind is ShiftOperationKind.CashIn or ShiftOperationKind.CashOut)
        {
            return "Efectivo";
        }

        // A null or empty payment method shows as a dash, so the column is never blank.
        return string.IsNullOrEmpty(operation.PaymentMethod) ? "—" : operation.PaymentMethod;
    }
}

/// <summary>Fila de la matriz método × moneda del cierre: un cobro por su moneda de entrada.</summary>
public class CashSalesByMethodItem
{
    public required string PaymentMethod { get; set; }

    public string? CurrencyCode { get; set; }

    /// <summary>
    /// This is only shown when CurrencyCode is set, as a second line under the main-currency total.
    /// </summary>
    public decimal ForeignTotal { get; set; }

    public string? MainSymbol { get; set; }

    /// <remarks>
    /// Total en la moneda principal y, si se cobró en otra moneda, el total de origen en una segunda línea.
    /// </remarks>
    public Converters.CultureText TotalText
        => new Converters.CultureText(provider =>
                ForeignMoney.MainText(MainSymbol ?? MoneyDisplayService.MainSymbol, Total, provider) +
                (CurrencyCode is null
                    ? ""
                    : System.Environment.NewLine +
                      $"({ForeignMoney.ForeignText(CurrencyCode, ForeignTotal, provider)})"));

    public int SalesCount { get; set; }

    public decimal Total { get; set; }

    /// <summary>Resalta el renglón "Total".</summary>
    public bool IsTotal { get; set; }
}

/// <summary>
/// Row of the closing report showing the count and total of sales per user.
/// </summary>
public class CashSalesByUserItem
{
    public required string UserName { get; set; }

    public int SalesCount { get; set; }

    public decimal Total { get; set; }
}
