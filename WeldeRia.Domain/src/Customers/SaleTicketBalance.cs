/*
 * Builds a ticket balance, null when nothing is pending, keeping the earlier balance only when
 * asked.
 */
namespace WeldeRia.Domain.Customers;

public sealed record SaleTicketBalance(
    decimal Pending,
    decimal? Previous)
{
    public static SaleTicketBalance? Create(
        decimal pending,
        decimal? beforeCredit,
        bool includePrevious) =>
        pending <= 0m
            ? null
            : new SaleTicketBalance(pending, includePrevious ? beforeCredit : null);
}
