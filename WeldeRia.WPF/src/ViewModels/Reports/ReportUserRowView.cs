/*
 * Holds one user's report row, pairing formatted text columns with their numeric values.
 */
namespace WeldeRia.WPF.ViewModels.Reports;

public sealed record ReportUserRowView(
    string User,
    string SalesCount,
    string NetSales,
    string AverageSale,
    int SalesCountValue,
    decimal NetSalesValue,
    decimal? AverageSaleValue)
{
    /// <summary>
    /// String conversion yields only the user name.
    /// </summary>
    public override string ToString() => User;
}
