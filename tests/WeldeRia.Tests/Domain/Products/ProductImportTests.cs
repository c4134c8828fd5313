/*
 * Checks ProductImport.Plan, which reads a sheet's header and rows into new products, updates of
 * stored products matched by code and categories to create, or else into problems that stop the
 * import. It also checks ParseTypedNumber, which reads a number as typed in a given culture. The
 * helpers build rows in the column order of Headers, and every plan knows the stored category
 * Bebidas.
 */
using System.Globalization;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Products;

namespace WeldeRia.Tests.Domain.Products;

public class ProductImportTests
{
    /// <summary>
    /// es-AR writes a comma as the decimal mark and a dot between thousands.
    /// </summary>
    static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-AR");
    static readonly string[] Headers = ["Código", "Nombre del producto", "Precio unitario", "Categoría"];

    static ImportRow Row(int number, string code, string name, string price, string category = "", decimal? codeNumber = null)
        => new(number, [new ImportCell(code, codeNumber), new ImportCell(name), new ImportCell(price), new ImportCell(category)]);

    static ProductImportPlan Plan(IReadOnlyList<ImportRow> rows, params ImportExistingProduct[] existing)
        => ProductImport.Plan(new ImportTable(Headers, rows), existing, ["Bebidas"], Spanish);

    // Job 37: the rows of the sheet become new products, updates of those with the same code, and
    // the categories still to create.
    [Fact]
    public void The_plan_creates_new_products_updates_known_codes_and_new_categories()
    {
        var stored = new ImportExistingProduct(9, "Agua", "7501", SoldBy.Unit, 5m) { UnitPrice = 10m, CategoryName = "Bebidas" };

        // Row 2 matches stored product 9 by code and changes its price from 10 to 12.50, and
        // "bebidas" matches the known category despite its case. Row 3 is a new product at 1234.56
        // with a new category. The blank row 4 adds nothing.
        var plan = Plan(
        [
            Row(2, "7501", "Agua", "12,50", "bebidas"),
            Row(3, "", "Pan dulce", "$ 1.234,56", "Panadería"),
            Row(4, "", "", ""),
        ], stored);

        Assert.True(plan.CanImport);
        var update = Assert.Single(plan.Updates);
        Assert.Equal((9, 12.50m, true), (update.ExistingId!.Value, update.UnitPrice, update.HasChanges));
        var added = Assert.Single(plan.NewProducts);
        Assert.Equal(("Pan dulce", 1234.56m), (added.Name, added.UnitPrice));
        Assert.Equal(["Panadería"], plan.CategoriesToCreate);
    }

    /// <summary>
    /// The cases, in order: a code repeated regardless of case, a code in scientific notation, a
    /// code number over 15 digits, a price that is not a number, a zero price, a missing name, and
    /// two codeless rows named Té set against the two stored codeless products.
    /// </summary>
    public static TheoryData<ImportRow[], string> ProblemCases => new()
    {
        { [Row(2, "ABC", "Agua", "10"), Row(3, "abc", "Soda", "10")], "Fila 3: el código \"abc\" ya está en la fila 2" },
        { [Row(2, "6.91187E+12", "Agua", "10")], "quedó abreviado" },
        { [Row(2, "9432363998825400", "Agua", "10", codeNumber: 9432363998825400m)], "más de 15 dígitos" },
        { [Row(2, "", "Agua", "diez")], "no es un número" },
        { [Row(2, "", "Agua", "0")], "mayor que 0" },
        { [Row(2, "", "", "10")], "falta el nombre" },
        { [Row(2, "", "Té", "10"), Row(3, "", "te", "10")], "hay 2 productos sin código" },
    };

    [Theory]
    [MemberData(nameof(ProblemCases))]
    public void A_row_with_a_problem_stops_the_import(ImportRow[] rows, string message)
    {
        var plan = Plan(rows,
            new ImportExistingProduct(1, "Té", null, SoldBy.Unit, 0m),
            new ImportExistingProduct(2, "TÉ", null, SoldBy.Unit, 0m));

        Assert.False(plan.CanImport);
        Assert.Contains(plan.Problems, problem => problem.ToString().Contains(message));
    }

    [Fact]
    public void A_sheet_without_the_name_and_price_columns_is_not_a_product_list()
    {
        // Without the name and price columns, the one problem has no row number and nothing is
        // planned.
        var plan = ProductImport.Plan(new ImportTable(["Código", "Stock"], [new ImportRow(2, [new("1"), new("3")])]), [], [], Spanish);

        Assert.Null(Assert.Single(plan.Problems).RowNumber);
        Assert.Empty(plan.NewProducts);
    }

    /// <summary>
    /// In es-AR a dot before three digits marks thousands, yet "0.500" reads as 0.5; in en-US the
    /// dot is the decimal mark. A leading comma and a sign before the symbol are read, while
    /// repeated dots or parentheses give null.
    /// </summary>
    [Theory]
    [InlineData("1.234,56", "es-AR", 1234.56)]
    [InlineData("1.234", "es-AR", 1234.0)]
    [InlineData("1.234", "en-US", 1.234)]
    [InlineData("0.500", "es-AR", 0.5)]
    [InlineData(",25", "es-AR", 0.25)]
    [InlineData("-$12", "es-AR", -12.0)]
    [InlineData("1.2.3", "es-AR", null)]
    [InlineData("( 12 )", "es-AR", null)]
    public void A_typed_number_is_read_in_the_user_culture(string text, string culture, double? number)
        => Assert.Equal((decimal?)number, ProductImport.ParseTypedNumber(text, CultureInfo.GetCultureInfo(culture)));
}
