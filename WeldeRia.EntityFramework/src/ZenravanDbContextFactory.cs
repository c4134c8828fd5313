/*
 * Builds a ZenravanDbContext for EF Core design-time tools, pointing SQLite at ZenravanData.db
 * under AppIdentity.AppDataRoot with split queries; the args array is not used.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using WeldeRia.Domain;

namespace WeldeRia.EntityFramework;

public class ZenravanDbContextFactory : IDesignTimeDbContextFactory<ZenravanDbContext>
{
    public ZenravanDbContext CreateDbContext(string[] args)
    {
        var dbPath = Path.Combine(AppIdentity.AppDataRoot, "ZenravanData.db");
        var optionsBuilder = new DbContextOptionsBuilder<ZenravanDbContext>();
        optionsBuilder.UseSqlite($"Data Source={dbPath}",
            options => options.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery));
        return new ZenravanDbContext(optionsBuilder.Options);
    }
}
