/*
 * Checks SavedDiscountQuery: names are stored trimmed, the name check ignores case and can skip
 * the discount being edited, and the list comes back sorted by name after an update and a delete.
 */
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.Discounts;

namespace WeldeRia.Tests.EntityFramework;

public class SavedDiscountQueryTests
{
    [Fact]
    public async Task Saved_discounts_are_kept_by_name_in_any_case_edited_and_deleted()
    {
        using var db = new TestDb();
        var query = new SavedDiscountQuery(db);
        await query.AddAsync(" socios ", SavedDiscountKind.Percentage, 10);
        await query.AddAsync("Amigos", SavedDiscountKind.Percentage, 5);
        // The surrounding spaces of " socios " were dropped on save.
        var socios = (await query.GetAllAsync()).Single(d => d.Name == "socios").Id;

        // Passing socios's own id leaves it out, so its name isn't taken by itself.
        Assert.Equal((true, false), (await query.NameIsTakenAsync(" SOCIOS"), await query.NameIsTakenAsync("socios", socios)));
        await query.UpdateAsync(socios, "Socios", SavedDiscountKind.Percentage, 15);
        Assert.Equal([("Amigos", 5m), ("Socios", 15m)], (await query.GetAllAsync()).Select(d => (d.Name, d.Value)));
        await query.DeleteAsync(socios);
        Assert.Equal("Amigos", Assert.Single(await query.GetAllAsync()).Name);
    }
}
