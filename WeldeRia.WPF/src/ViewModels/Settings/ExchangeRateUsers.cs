/*
 * Adds user names to the last-change lines of the exchange-rate rows, but only when the session
 * has cashiers. It loads the users once, puts the owner ahead of the cashiers when there is one,
 * and passes a single directory to every row. A failure is logged as a warning, and rows it did
 * not reach keep their nameless text.
 */
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework.Queries.Users;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Settings;

/// <summary>
/// Shows the name of whoever put a value on each currency.
/// </summary>
internal static class ExchangeRateUsers
{
    public static async Task ShowAsync(
        IEnumerable<ExchangeRateRowViewModel> rows,
        UserSessionStore session,
        UserQuery query)
    {
        if (!session.HasCashiers)
            return;

        try
        {
            var snapshot = await query.GetAsync();

            var people = snapshot.Owner is null
                ? snapshot.Cashiers
                : snapshot.Cashiers.Prepend(snapshot.Owner);

            var directory = new UserDirectory(people);

            foreach (var row in rows)
                row.ShowUsers(directory, showNames: true);
        }
        catch (Exception ex)
        {
            // Not rethrown, since a missing name should not block editing rates.
            Serilog.Log.Warning(ex, "Could not read the users for the exchange rates");
        }
    }
}
