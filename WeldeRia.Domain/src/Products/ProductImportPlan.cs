using System.Linq;

namespace WeldeRia.Domain.Products;

// What an import turns into: the products that would be created, the edits to
// the existing ones, the categories still to create, and the problems found.
public sealed class ProductImportPlan
{
    public List<ImportedProduct> NewProducts { get; } = [];
    public List<ImportedProduct> Updates { get; } = [];
    public List<ImportProblem> Problems { get; } = [];
    public List<string> CategoriesToCreate { get; } = [];

    /// <summary>
    /// Counts updates found by name, changed or not.
    /// </summary>
    public int MatchedByName => Updates.Count(u => u.MatchedByName);

    public bool HasStockColumn { get; set; }

    public int ChangedCount => Updates.Count(u => u.HasChanges);
    public int UnchangedCount => Updates.Count(u => !u.HasChanges);

    /// <summary>
    /// Any problem blocks the import, and so does a plan with only unchanged updates. For example,
    /// five updates with HasChanges false and no new products give false.
    /// </summary>
    public bool CanImport =>
        Problems.Count == 0 &&
        NewProducts.Count + ChangedCount > 0;
}
