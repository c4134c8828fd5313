namespace WeldeRia.WPF.ViewModels.Customers
{
    /// <summary>
    /// Resultado del diálogo de pago: importe y método de pago; los campos de
    /// moneda extranjera y de cambio quedan a null cuando no aplican.
    /// </summary>
    public readonly record struct ApplyPaymentResult(
        decimal Amount,
        string PaymentMethod,
        string? CurrencyCode = null,
        decimal? ExchangeRate = null,
        decimal? ForeignAmount = null,
        decimal? ForeignChange = null,
        decimal? MainChange = null,
        string? ChangeCurrencyCode = null,
        decimal? ChangeExchangeRate = null,
        decimal CashRounding = 0);
}
