using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Domain.Products;

/// <summary>Importa productos desde un EXCEL o un archivo CSV del mismo formato.</summary>
/// <remarks>
/// Las columnas se reconocen por su ENCABEZADO (sin importar las mayúsculas, los acentos ni el orden),
/// de modo que la plantilla y cualquier planilla propia sirven igual.
/// </remarks>
public static class ProductImport
{
    /// <summary>Comienzo (ya normalizado) del aviso que algunos programas dejan en la última fila de la lista.</summary>
    private const string GeneratedFooter = "generado automaticamente";

    /// <summary>Máximo de productos por importación (el archivo se lee entero y se valida ANTES de guardar).</summary>
    public const int MaxRows = 10_000;

    /// <summary>Máximo de caracteres del nombre del producto.</summary>
    public const int NameMaxLength = 100;

    /// <summary>Columnas que el archivo puede traer, ya reconocidas por su encabezado.</summary>
    private enum Column
    {
        Code,
        Name,
        UnitPrice,
        WholesalePrice,
        WholesaleMinimum,
        CostPrice,
        Stock,
        TracksStock,
        SoldBy,
        Category,
        Status
    }

    /// <summary>Encabezados que se traducen a una columna, ya normalizados (sin acentos, en minúsculas).</summary>
    private static readonly Dictionary<string, Column> HeaderNames = new()
    {
        ["codigo"] = Column.Code,
        ["codigo de barras"] = Column.Code,
        ["sku"] = Column.Code,
        ["nombre del producto"] = Column.Name,
        ["nombre"] = Column.Name,
        ["producto"] = Column.Name,
        ["precio unitario"] = Column.UnitPrice,
        ["precio"] = Column.UnitPrice,
        ["precio de venta"] = Column.UnitPrice,
        ["precio por mayor"] = Column.WholesalePrice,
        ["precio mayorista"] = Column.WholesalePrice,
        ["por mayor desde"] = Column.WholesaleMinimum,
        ["precio por mayor desde"] = Column.WholesaleMinimum,
        ["precio de costo"] = Column.CostPrice,
        ["costo"] = Column.CostPrice,
        ["stock"] = Column.Stock,
        ["stock inicial"] = Column.Stock,
        ["controlar stock"] = Column.TracksStock,
        ["controla stock"] = Column.TracksStock,
        ["control de stock"] = Column.TracksStock,
        ["se vende por"] = Column.SoldBy,
        ["categoria"] = Column.Category,
        ["estado"] = Column.Status
    };

    /// <summary>Si el encabezado es el de la columna del nombre del producto.</summary>
    public static bool IsNameHeader(string header) =>
        HeaderNames.TryGetValue(Normalize(header), out var column) && column == Column.Name;

    /// <summary>Lee el archivo y deja lista la vista previa y el resultado.</summary>
    public static ProductImportPlan Plan(ImportTable table, IReadOnlyCollection<ImportExistingProduct> existing, IReadOnlyCollection<string> existingCategories, CultureInfo culture)
    {
        var plan = new ProductImportPlan();
        var columns = MapColumns(table.Headers);

        // La plantilla siempre trae nombre y precio; sin ellos no es un archivo de productos.
        if (!columns.ContainsKey(Column.Name) || !columns.ContainsKey(Column.UnitPrice))
        {
            plan.Problems.Add(new ImportProblem(
                null,
                "No se encontraron las columnas \"Nombre del producto\" y \"Precio unitario\". Usa la plantilla o una lista exportada desde Productos."));
            return plan;
        }

        // Blank rows and the generated footer line are dropped before the row limit is checked, so
        // they never count toward MaxRows and never show up as row problems.
        var rows = table.Rows.Where(row => !IsBlankOrFooter(row, columns)).ToList();
        if (rows.Count > MaxRows)
        {
            plan.Problems.Add(new ImportProblem(null, $"El archivo tiene {rows.Count} productos; se pueden importar hasta {MaxRows} a la vez."));
            return plan;
        }

        plan.HasStockColumn = columns.ContainsKey(Column.Stock);

        // Productos ya guardados, buscados por su código.
        var byBarcode = new Dictionary<string, ImportExistingProduct>(ProductBarcode.CodeComparer);
        foreach (var product in existing.Where(p => p.Barcode is not null))
        {
            // When two stored products share a code under CodeComparer, the later one replaces the
            // earlier one here, so a lookup by code finds only the last one.
            byBarcode[product.Barcode!] = product;
        }

        // Los nombres pueden repetirse, de modo que el que coincida por nombre solo sirve
        // si no es ambiguo.
        var byName = existing.Where(p => p.Barcode is null).ToLookup(p => NameKey(p.Name));
        // Category names are kept as normalized keys, so "Bebidas" and "bebidas" count as the same
        // category. Adding a key here later also stops the same new category from being planned
        // twice when several rows use it.
        var knownCategories = new HashSet<string>(existingCategories.Select(NameKey)); // "Sin categoría" va aparte
        var codesSeen = new Dictionary<string, int>(ProductBarcode.CodeComparer);
        var alreadyChanged = new Dictionary<int, int>(); // id del producto existente -> número de fila

        foreach (var row in rows)
        {
            // The problem count is recorded at the start of each row. Comparing against it later
            // tells whether this row added problems, without needing a separate flag.
            var problemsBefore = plan.Problems.Count;
            void Problem(string message) => plan.Problems.Add(new ImportProblem(row.RowNumber, message));
            ImportCell Cell(Column column) =>
                columns.TryGetValue(column, out var index) && index < row.Cells.Count ? row.Cells[index] : default;

            // Cells are checked in the column order of the sheet, so Excel error messages come out
            // left to right.
            foreach (var (column, index) in columns.OrderBy(pair => pair.Value))
            {
                if (Cell(column).IsError)
                {
                    Problem($"la columna \"{table.Headers[index].Trim()}\" tiene un error de Excel ({Cell(column).Text})");
                }
            }

            // When a row has an Excel error cell, the other checks are skipped. This means that
            // row gives no duplicate-code or duplicate-product entries, and its code is not
            // reserved in codesSeen.
            if (plan.Problems.Count > problemsBefore)
            {
                continue; // el resto de la fila sobre una celda mala solo sería ruido
            }

            var name = Cell(Column.Name).Text?.Trim() ?? string.Empty;
            if (name.Length == 0)
            {
                Problem("falta el nombre del producto");
            }
            else if (name.Length > NameMaxLength)
            {
                Problem($"el nombre pasa de {NameMaxLength} caracteres");
            }

            var codeCell = Cell(Column.Code);
            var barcode = ProductBarcode.Normalize(codeCell.Text);
            // The raw cell number is checked before the text. Text from a cell that Excel stored
            // as a number already has the wrong final digits, so no later check could catch this.
            if (codeCell.Number is { } codeNumber && Math.Abs(codeNumber) >= LargestExactSpreadsheetNumber)
            {
                // Un número de más de 15 cifras Excel no puede guardarlo: cambia los últimos por ceros
                // (9432363998825402 se le queda en 9432363998825400) y el producto real es OTRO.
                Problem("el código tiene más de 15 dígitos y Excel lo guardó como número, por eso cambió los últimos; dale a la columna Código el formato Texto y escríbelo de nuevo");
            }
            else if (barcode is not null && ScientificNotation.IsMatch(barcode))
            {
                Problem($"el código \"{barcode}\" quedó abreviado por Excel; escribe el código completo");
            }
            else if (barcode is not null && barcode.Length > 50)
            {
                Problem("el código pasa de 50 caracteres");
            }
            else if (barcode is not null && codesSeen.TryGetValue(barcode, out var seenRow))
            {
                Problem($"el código \"{barcode}\" ya está en la fila {seenRow}");
            }
            else if (barcode is not null)
            {
                codesSeen[barcode] = row.RowNumber;
            }

            // Los precios se leen del número de la celda o, si no lo hay, del texto escrito,
            // y se redondean al centavo.
            var unitPrice = 0m;
            var unitPriceCell = Cell(Column.UnitPrice);
            // A blank unit price is reported on its own. A price of zero or below is also
            // rejected, so unitPrice stays at 0 only for rows that get dropped anyway.
            if (unitPriceCell.IsBlank)
            {
                Problem("falta el precio unitario");
            }
            else if (ReadNumber(unitPriceCell, culture) is not { } unitPriceValue)
            {
                Problem($"el precio unitario \"{unitPriceCell.Text}\" no es un número");
            }
            else if (unitPriceValue <= decimal.Zero)
            {
                Problem("el precio unitario debe ser mayor que 0");
            }
            else
            {
                unitPrice = SalePricingRound(unitPriceValue);
            }

            // For wholesale and cost prices, a blank cell reads as 0, while a missing column reads
            // as null. Changes treats null as "keep the stored value".
            var wholesale = ReadMoney(row, columns, Column.WholesalePrice, "el precio por mayor", culture, Problem);
            var cost = ReadMoney(row, columns, Column.CostPrice, "el precio de costo", culture, Problem);

            SoldBy? soldBy = null;
            if (columns.ContainsKey(Column.SoldBy) && !Cell(Column.SoldBy).IsBlank)
            {
                soldBy = Normalize(Cell(Column.SoldBy).Text) switch
                {
                    "unidad" => SoldBy.Unit,
                    "a granel" or "granel" => SoldBy.Bulk,
                    _ => null
                };
                if (soldBy is null)
                {
                    Problem($"\"{Cell(Column.SoldBy).Text}\" no es \"Unidad\" ni \"A granel\"");
                }
            }

            // El código manda: si lo hay y no existe, el producto es NUEVO, aunque se llame igual a uno viejo.
            ImportExistingProduct? match = null;
            var matchedByName = false;
            if (barcode is not null)
            {
                byBarcode.TryGetValue(barcode, out match);
            }
            else if (name.Length > 0)
            {
                var sameName = byName[NameKey(name)].ToArray();
                // If more than one stored product without a code has this name, the row is
                // rejected rather than guessing which one it means. If none has it, the row
                // becomes a new product.
                if (sameName.Length > 1)
                {
                    Problem($"hay {sameName.Length} productos sin código llamados \"{name}\"; escribe el código del que quieres cambiar");
                }
                else if (sameName.Length == 1)
                {
                    match = sameName[0];
                    matchedByName = true;
                }
            }

            // Each stored product can be updated by only one row per file. The error message
            // points back to the first row that claimed it.
            if (match is not null && alreadyChanged.TryGetValue(match.Id, out var firstRow))
            {
                Problem($"cambia el mismo producto que la fila {firstRow}");
            }
            else if (match is not null)
            {
                alreadyChanged[match.Id] = row.RowNumber;
            }

            // The sold-by value used to check quantities comes from the row first, then from the
            // stored product, and finally defaults to Unit.
            var effectiveSoldBy = soldBy ?? match?.SoldBy ?? SoldBy.Unit;
            // Changing a product from Bulk to Unit is refused when its current stock has decimals.
            // The row's own stock is not read for this check.
            if (match is not null && match.SoldBy == SoldBy.Bulk && effectiveSoldBy == SoldBy.Unit
                && !QuantityInput.HasAllowedDecimals(match.Stock, SoldBy.Unit))
            {
                // No puede pasar a unidad mientras el stock tenga decimales.
                Problem($"no puede pasar a \"Unidad\": su stock tiene decimales ({QuantityInput.Render(match.Stock, culture)})");
            }

            // La columna Por mayor desde define DESDE QUÉ cantidad rige el precio por mayor.
            var hasMinimumColumn = columns.ContainsKey(Column.WholesaleMinimum);
            decimal? wholesaleMinimum = null;
            if (hasMinimumColumn && !Cell(Column.WholesaleMinimum).IsBlank)
            {
                wholesaleMinimum = ReadQuantity(Cell(Column.WholesaleMinimum), effectiveSoldBy, "\"por mayor desde\"", culture, Problem, mustBePositive: true);
            }
            else if (hasMinimumColumn && wholesale is > decimal.Zero)
            {
                Problem("tiene precio por mayor pero no dice desde qué cantidad (\"Por mayor desde\")");
            }

            bool? tracksStock = null;
            if (columns.ContainsKey(Column.TracksStock) && !Cell(Column.TracksStock).IsBlank)
            {
                tracksStock = Normalize(Cell(Column.TracksStock).Text) switch
                {
                    "si" or "1" or "true" or "verdadero" => true,
                    "no" or "0" or "false" or "falso" => false,
                    _ => null
                };
                if (tracksStock is null)
                {
                    Problem($"\"{Cell(Column.TracksStock).Text}\" no es \"Sí\" ni \"No\" en \"Controlar stock\"");
                }
            }

            // This is true only when a stored product that does not track stock is switched on. In
            // that case the stock cell is read as the new count.
            var startsCountingStock = match is not null && !match.TracksStock && tracksStock == true;

            // En un producto nuevo es el stock inicial; en uno existente se lee solo cuando empieza
            // a controlar stock, para que un CSV con esa columna no lo pise.
            decimal? stock = null;
            // For stored products, the stock is read only when they start tracking stock.
            // Otherwise a stock column in an exported file would overwrite the live stock.
            if ((match is null || startsCountingStock) && columns.ContainsKey(Column.Stock) && !Cell(Column.Stock).IsBlank)
            {
                stock = ReadQuantity(Cell(Column.Stock), effectiveSoldBy, "el stock", culture, Problem, mustBePositive: false);
            }

            // A new product that will not track stock may still have a stock of 0. Only a stock
            // above 0 is rejected.
            if (match is null && tracksStock == false && stock is > decimal.Zero)
            {
                Problem("no controla stock (\"Controlar stock: No\"), así que deja vacío el stock");
            }

            string? category = null;
            var hasCategory = columns.ContainsKey(Column.Category);
            if (hasCategory)
            {
                var categoryText = Cell(Column.Category).Text?.Trim() ?? string.Empty;
                // "Sin categoría" in any case or accent form means no category, the same as a
                // blank cell. It is never planned as a new category.
                category = categoryText.Length == 0 || NameKey(categoryText) == "sin categoria" ? null : categoryText;
                if (category is not null && category.Length > 30)
                {
                    Problem("la categoría pasa de 30 caracteres");
                }
            }

            bool? active = null;
            if (columns.ContainsKey(Column.Status) && !Cell(Column.Status).IsBlank)
            {
                active = Normalize(Cell(Column.Status).Text) switch
                {
                    "activo" or "si" or "1" or "true" or "verdadero" => true,
                    "inactivo" or "no" or "0" or "false" or "falso" => false,
                    _ => null
                };
                if (active is null)
                {
                    Problem($"\"{Cell(Column.Status).Text}\" no es \"Activo\" ni \"Inactivo\"");
                }
            }

            // Rows with any problem are left out of the plan completely. Categories are queued
            // only after this check, so only valid rows can create them.
            if (plan.Problems.Count > problemsBefore)
            {
                continue;
            }

            if (category is not null && knownCategories.Add(NameKey(category)))
            {
                plan.CategoriesToCreate.Add(category);
            }

            var imported = new ImportedProduct
            {
                RowNumber = row.RowNumber,
                ExistingId = match?.Id,
                MatchedByName = matchedByName,
                Name = name,
                Barcode = barcode,
                UnitPrice = unitPrice,
                WholesalePrice = wholesale,
                HasWholesaleMinimum = hasMinimumColumn,
                WholesaleMinimum = wholesaleMinimum,
                CostPrice = cost,
                Stock = stock,
                TracksStock = tracksStock,
                StartsCountingStock = startsCountingStock,
                StopsCountingStock = match is not null && match.TracksStock && tracksStock == false,
                SoldBy = soldBy,
                HasCategory = hasCategory,
                CategoryName = category,
                IsActive = active,
                HasChanges = match is null || Changes(match, name, barcode, unitPrice, wholesale, hasMinimumColumn, wholesaleMinimum, cost, soldBy, hasCategory, category, active, tracksStock)
            };

            (match is null ? plan.NewProducts : plan.Updates).Add(imported);
        }

        // This runs only after the loop, so an empty file reports this message even though it
        // already passed the column checks.
        if (rows.Count == 0)
        {
            plan.Problems.Add(new ImportProblem(null, "El archivo no tiene productos debajo de los títulos de las columnas."));
        }

        return plan;
    }

    /// <summary>Número con el que se calculó la celda, o el del texto escrito a mano.</summary>
    public static decimal? ReadNumber(ImportCell cell, CultureInfo culture) =>
        cell.Number ?? ParseTypedNumber(cell.Text, culture);

    /// <summary>
    /// Lee un número que se escribió a mano ("12.5", "1,234.00", "$ 1.234,56"). Alrededor de las cifras
    /// solo caben letras, símbolos de moneda y los signos + - . /; todo lo demás se devuelve sin valor,
    /// para que se marque y se avise en vez de guardar un precio inventado: un "1.2.3" o un "( 12 )" se rechaza.
    /// </summary>
    public static decimal? ParseTypedNumber(string? text, CultureInfo culture)
    {
        // Los espacios que se escriben a mano ("12 000") se quitan antes de leer el número.
        var trimmed = new string((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Everything before the first digit and after the last digit counts as prefix and suffix.
        // Only the part between them has to be a well-formed number.
        var start = trimmed.IndexOfAny(Digits);
        if (start < 0)
        {
            return null;
        }

        var end = trimmed.LastIndexOfAny(Digits);
        var prefix = trimmed[..start];
        var body = trimmed[start..(end + 1)];
        var suffix = trimmed[(end + 1)..];
        // Any minus sign in the prefix makes the value negative, so "$-12" and "-$12" both read as
        // -12. A minus in the suffix is allowed but ignored.
        var negative = prefix.Contains('-');

        var clean = prefix.Replace("-", string.Empty).Replace("+", string.Empty);
        // Un "." o "," pegado delante de las cifras es la parte decimal: ",25" es 0,25.
        if (clean == "." || clean == ",")
        {
            body = "0" + clean + body;
            prefix = string.Empty;
        }

        if (!prefix.All(IsAllowedAround) || !suffix.All(IsAllowedAround) || !body.All(c => char.IsDigit(c) || c is ',' or '.'))
        {
            return null;
        }

        var invariantBody = ToInvariant(body, culture);
        if (invariantBody is null || !decimal.TryParse(invariantBody, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
        {
            return null;
        }

        return negative ? -number : number;
    }

    /// <summary>Símbolos y signos que pueden pegarse al AFUERA de un número (por delante o por detrás).</summary>
    private static bool IsAllowedAround(char c) =>
        char.IsLetter(c) || char.GetUnicodeCategory(c) == UnicodeCategory.CurrencySymbol || c is '+' or '-' or '.' or '/';

    /// <summary>
    /// Pasa el número escrito con la cultura del usuario a invariante (punto decimal) o devuelve null
    /// cuando no encaja. Con los dos separadores, el decimal es el último. Con uno solo, es de miles
    /// si se repite o si es el de miles de la cultura y le siguen exactamente tres cifras; si no, es el decimal.
    /// </summary>
    private static string? ToInvariant(string body, CultureInfo culture)
    {
        var dots = body.Count(c => c == '.');
        var commas = body.Count(c => c == ',');

        char? grouping;
        char? decimals;

        if (dots > 0 && commas > 0)
        {
            // El separador decimal es el que va al FINAL: "1.234,56" y "1,234.56".
            decimals = body.LastIndexOf('.') > body.LastIndexOf(',') ? '.' : ',';
            grouping = decimals == '.' ? ',' : '.';
        }
        else if (dots + commas == 0)
        {
            grouping = decimals = null;
        }
        else
        {
            char separator = dots > 0 ? '.' : ',';
            var occurrences = Math.Max(dots, commas);
            // This is the count of characters after the first separator. For "1.234" it is 3, and
            // for "12.5" it is 1.
            var afterFirst = body.Length - body.IndexOf(separator) - 1;
            var cultureDecimal = culture.NumberFormat.NumberDecimalSeparator;
            var cultureGrouping = culture.NumberFormat.NumberGroupSeparator;

            // A single separator counts as thousands only if it is the culture's thousands mark,
            // three digits follow it, and the integer part is not "0". For example, "1.234" is
            // 1234 in es-AR but 1.234 in en-US, and "0.500" is always 0.5.
            var isGrouping = occurrences > 1 // 1,234,567
                || (cultureGrouping == separator.ToString() && cultureDecimal != separator.ToString() && afterFirst == 3 && body[..body.IndexOf(separator)] != "0"); // 1.234 con el punto de miles de la cultura

            if (isGrouping)
            {
                grouping = separator;
                decimals = null;
            }
            else
            {
                grouping = null;
                decimals = separator;
            }
        }

        var integer = body;
        var fraction = string.Empty;
        if (decimals is { } dec)
        {
            var index = body.LastIndexOf(dec);
            if (body.IndexOf(dec) != index)
            {
                return null; // el separador decimal va una sola vez
            }

            integer = body[..index];
            fraction = body[(index + 1)..];
            if (fraction.Length == 0 || fraction.Contains('.') || fraction.Contains(','))
            {
                return null;
            }
        }

        if (grouping is { } group)
        {
            var groups = integer.Split(group);
            // The first group must be 1 to 3 digits and each later group exactly 3. So "1.234.567"
            // reads as 1234567, while "12.34.567" and ".234" return null.
            if (groups[0].Length > 3 || groups[0].Length == 0 || groups.Skip(1).Any(part => part.Length != 3))
            {
                return null; // los miles van en grupos de tres cifras
            }

            integer = string.Concat(groups);
        }

        if (integer.Length == 0)
        {
            integer = "0"; // sin parte entera
        }

        return fraction.Length == 0 ? integer : $"{integer}.{fraction}";
    }

    /// <summary>Número de una columna con pesos, redondeado al centavo. En blanco es cero; sin la columna, null.</summary>
    private static decimal? ReadMoney(
        ImportRow row,
        Dictionary<Column, int> columns,
        Column column,
        string what,
        CultureInfo culture,
        Action<string> problem)
    {
        if (!columns.TryGetValue(column, out var index))
        {
            return null;
        }

        var cell = index < row.Cells.Count ? row.Cells[index] : default;
        if (cell.IsBlank)
        {
            return 0m;
        }

        if (ReadNumber(cell, culture) is not { } value)
        {
            problem($"{what} \"{cell.Text}\" no es un número");
            return null;
        }

        if (value < decimal.Zero)
        {
            problem($"{what} no puede ser negativo");
            return null;
        }

        // Money is rounded to the cent here, after the sign check. So -0.004 is still rejected,
        // because the raw value is below zero.
        return SalePricingRound(value);
    }

    /// <summary>Stock o "por mayor desde" en la presentación del producto.</summary>
    private static decimal? ReadQuantity(
        ImportCell cell,
        SoldBy soldBy,
        string what,
        CultureInfo culture,
        Action<string> problem,
        bool mustBePositive)
    {
        if (ReadNumber(cell, culture) is not { } value)
        {
            problem($"{what} \"{cell.Text}\" no es un número");
            return null;
        }

        if (value < decimal.Zero || (mustBePositive && value == decimal.Zero))
        {
            problem(mustBePositive ? $"{what} debe ser mayor que 0" : $"{what} no puede ser negativo");
            return null;
        }

        // Unit products must have whole quantities. The decimal check runs on the value before it
        // is rounded to three places.
        if (soldBy == SoldBy.Unit && !QuantityInput.HasAllowedDecimals(value, SoldBy.Unit))
        {
            problem($"{what} de un producto por unidad no lleva decimales");
            return null;
        }

        // Quantities are kept to thousandths, for example 1.2345 kg becomes 1.235.
        return decimal.Round(value, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>Redondeo al centavo, con el medio centavo hacia arriba.</summary>
    private static decimal SalePricingRound(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// <summary>Relaciona cada encabezado reconocido con el número de su columna (la primera manda).</summary>
    private static Dictionary<Column, int> MapColumns(IReadOnlyList<string> headers)
    {
        var columns = new Dictionary<Column, int>();
        for (var i = 0; i < headers.Count; i++)
        {
            // If two headers map to the same column, the leftmost one is used. Later duplicates
            // and unknown headers are ignored.
            if (HeaderNames.TryGetValue(Normalize(headers[i]), out var column) && !columns.ContainsKey(column))
            {
                columns[column] = i;
            }
        }

        return columns;
    }

    /// <summary>Si lo que trae la fila cambia algo del producto que ya está guardado.</summary>
    private static bool Changes(
        ImportExistingProduct existing,
        string name,
        string? code,
        decimal unitPrice,
        decimal? wholesale,
        bool hasMinimumColumn,
        decimal? minimum,
        decimal? cost,
        SoldBy? soldBy,
        bool hasCategory,
        string? category,
        bool? active,
        bool? tracksStock)
    {
        // A null wholesale price means the column is missing, so the stored price is kept and this
        // comparison counts no change.
        var effectiveWholesale = wholesale ?? existing.WholesalePrice;
        return !string.Equals(name, existing.Name, StringComparison.Ordinal)
            || (code is not null && !string.Equals(code, existing.Barcode, StringComparison.Ordinal))
            || unitPrice != existing.UnitPrice
            || effectiveWholesale != existing.WholesalePrice
            // El mínimo solo cuenta CON precio por mayor: sin él, el "desde" no significa nada.
            || (hasMinimumColumn && (effectiveWholesale > decimal.Zero ? minimum : null) != existing.WholesaleMinimum)
            || (cost is not null && cost != existing.CostPrice)
            || (soldBy is not null && soldBy != existing.SoldBy)
            || (hasCategory && NameKey(category ?? string.Empty) != NameKey(existing.CategoryName ?? string.Empty))
            || (active is not null && active != existing.IsActive)
            || (tracksStock is not null && tracksStock != existing.TracksStock);
    }

    /// <summary>
    /// Las filas en blanco o cuya única celda es el aviso de "Generado automáticamente" que escribió el
    /// programa del que viene el Excel se saltan; las que traen datos y están mal se reportan.
    /// </summary>
    private static bool IsBlankOrFooter(ImportRow row, Dictionary<Column, int> columns)
    {
        // Only recognised columns are looked at. A row with data only in unrecognised columns is
        // treated as blank and skipped silently.
        var cells = columns.Values.Where(index => index < row.Cells.Count).Select(index => row.Cells[index])
            .Where(cell => !cell.IsBlank).ToList();

        return cells.Count == 0
            || (cells.Count == 1 && Normalize(cells[0].Text).StartsWith(GeneratedFooter, StringComparison.Ordinal));
    }

    /// <summary>Comparación de nombres y de categorías: ignora acentos y mayúsculas.</summary>
    private static string NameKey(string name) => Normalize(name);

    /// <summary>Minúsculas sin acentos, sin espacios a los lados y con los espacios seguidos reducidos a uno.</summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Accents are removed by splitting letters into base letter plus mark with FormD and
        // dropping the marks. Recomposing with FormC afterwards keeps characters like "ñ" from
        // other scripts stable.
        var decomposed = text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        var lastWasSpace = false;
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue; // el acento se quita
            }

            if (char.IsWhiteSpace(ch))
            {
                if (!lastWasSpace)
                {
                    builder.Append(' ');
                }

                lastWasSpace = true;
                continue;
            }

            builder.Append(ch);
            lastWasSpace = false;
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>A partir de esto Excel ya no guarda los dígitos exactos ("E+") sino la cifra cambiada.</summary>
    private const decimal LargestExactSpreadsheetNumber = 1_000_000_000_000_000m; // 10^15

    /// <summary>Texto que es la misma cifra escrita en notación científica por el Excel ("6.91187E+12").</summary>
    private static readonly Regex ScientificNotation = new(@"^\d+([.,]\d+)?[eE][+-]?\d+$", RegexOptions.CultureInvariant);

    private static readonly char[] Digits = "0123456789".ToCharArray();
}
