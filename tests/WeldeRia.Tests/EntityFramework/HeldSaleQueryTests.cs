/*
 * Tests HeldSaleQuery, the parked tickets: new tickets are named in turn, a saved ticket keeps its
 * lines, and the one on screen follows the ticket last opened or shown.
 */
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.Sale;

namespace WeldeRia.Tests.EntityFramework;

public class HeldSaleQueryTests
{
    [Fact]
    public async Task Tickets_are_named_in_turn_keep_their_lines_and_the_one_on_screen_is_resumed()
    {
        using var db = new TestDb();
        var query = new HeldSaleQuery(db);
        var first = await query.OpenNewAsync(DateTime.UtcNow);
        var second = await query.OpenNewAsync(DateTime.UtcNow);
        first.Lines.Add(new HeldSaleLine { ProductName = "Pan", Quantity = 2, UnitPrice = 10 });
        first.Total = 20;

        Assert.True(query.Save(first));
        await query.DeleteAsync(second.Id);
        // With the second ticket deleted, this third one is named Ticket 2, so the names follow
        // the tickets that remain.
        var third = await query.OpenNewAsync(DateTime.UtcNow);

        var tickets = await query.GetAllAsync();
        Assert.Equal([("Ticket 1", 1, false), ("Ticket 2", 0, true)], tickets.Select(t => (t.Name, t.Lines.Count, t.IsOnScreen)));
        Assert.Equal(third.Id, tickets.Single(t => t.IsOnScreen).Id);
        Assert.Equal(first.Id, (await query.ShowAsync(first.Id))!.Id);
        Assert.Equal(first.Id, (await query.GetAllAsync()).Single(t => t.IsOnScreen).Id);
        await query.DeleteAsync(first.Id);
        // Save reports false once its ticket is gone instead of throwing.
        Assert.False(query.Save(first));
    }
}
