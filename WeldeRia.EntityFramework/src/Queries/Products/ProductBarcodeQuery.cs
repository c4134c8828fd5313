using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Products;

namespace WeldeRia.EntityFramework.Queries.Products;

public class ProductBarcodeQuery
{
    private const int SqliteConstraintUnique = 2067; // SQLITE_CONSTRAINT_UNIQUE

    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public ProductBarcodeQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    // The name of a product that already carries this barcode, or null when the barcode
    // is free. Every spelling of the normalized barcode is matched.
    public async Task<string?> FindOwnerNameAsync(
        string? barcode, int? excludingProductId = null, CancellationToken cancellationToken = default)
    {
        var normalized = ProductBarcode.Normalize(barcode);
        if (normalized is null)
        {
            return null;
        }
        // The query matches every spelling of the barcode, so a code stored in another form is
        // still found.
        var spellings = ProductBarcode.Spellings(normalized);

        return await Task.Run(() =>
        {
            // Cancellation is checked once more inside the task, because a token cancelled after
            // the task is queued would otherwise be ignored.
            cancellationToken.ThrowIfCancellationRequested();
            using var context = _contextFactory.CreateDbContext();
            // When several products share a spelling, which one's name comes back is not defined,
            // since there is no ordering.
            return context.Products.IgnoreAutoIncludes().AsNoTracking()
                .Where(product => spellings.Contains(product.Barcode)
                    && (excludingProductId == null || product.Id != excludingProductId))
                .Select(product => product.ProductName)
                .FirstOrDefault();
        }, cancellationToken);
    }

    // True when a save failed on the unique product barcode index rather than something else.
    public static bool IsBarcodeConflict(Exception exception) =>
        exception is DbUpdateException &&
        exception.InnerException is SqliteException
        {
            SqliteExtendedErrorCode: SqliteConstraintUnique,
        } sqliteException &&
        sqliteException.Message.Contains("Product.Barcode", StringComparison.Ordinal);
}
