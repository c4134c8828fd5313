/*
 * Reads a product import workbook into an ImportTable of header texts and rows of cells. It
 * rejects every file type except .xlsx and .xlsm, and reports each failure as a
 * ProductImportFileException carrying a Spanish message for the user. It uses the sheet named
 * "Productos" if there is one, and otherwise the first sheet. It looks near the top for the row
 * that holds the product-name header, then turns each row below it into an ImportRow with one cell
 * per used column.
 */
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using WeldeRia.Domain.Products;

namespace WeldeRia.WPF.Services;

/// <summary>A file the import cannot use, carrying the one sentence shown to the user instead of an exception type and stack.</summary>
public sealed class ProductImportFileException(string message) : Exception(message);

/// <summary>
/// The one place a product import file is read. Opens the file with read sharing,
/// so a workbook that is open elsewhere can still be read.
/// </summary>
public static class ProductImportFileReader
{
    private const int RowsSearchedForHeaders = 20;

    public static ImportTable Read(string path)
    {
        // The extension is lowercased, so ".XLSX" matches as well.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // An IOException from opening the file in ReadExcel is caught here and turned into the
        // message asking the user to close the file. ProductImportFileException is not an
        // IOException, so it passes through unchanged.
        try
        {
            return extension switch
            {
                ".xlsx" or ".xlsm" => ReadExcel(path),
                ".csv" or ".txt" => throw new ProductImportFileException(
                    "WeldeRia importa archivos de Excel (.xlsx). Copia tus productos en la plantilla, o abre este archivo en Excel y guárdalo como \"Libro de Excel (.xlsx)\"."),
                ".xls" => throw new ProductImportFileException(
                    "Este archivo es del Excel antiguo (.xls). Ábrelo en Excel y guárdalo como \"Libro de Excel (.xlsx)\"."),
                _ => throw new ProductImportFileException("Elige un archivo de Excel (.xlsx): la plantilla o una lista exportada desde Productos."),
            };
        }
        catch (IOException)
        {
            throw new ProductImportFileException("No se pudo abrir el archivo. Si está abierto en Excel, ciérralo e inténtalo de nuevo.");
        }
    }

    private static ImportTable ReadExcel(string path)
    {
        // ReadWrite sharing lets the file open even when another program holds it open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        XLWorkbook workbook;
        try
        {
            workbook = new XLWorkbook(stream);
        }
        catch (Exception ex) when (ex is not IOException)
        {
            throw new ProductImportFileException("El archivo no se pudo leer como un libro de Excel (.xlsx).");
        }

        using (workbook)
        {
            var sheet = workbook.Worksheets.FirstOrDefault(w => w.Name == "Productos") ?? workbook.Worksheet(1);
            // Contents counts only cells that hold values, so cells that are merely formatted do
            // not stretch the range. The result is null when the sheet has no content.
            var range = sheet.RangeUsed(XLCellsUsedOptions.Contents);
            if (range is null)
            {
                throw new ProductImportFileException("El archivo está vacío.");
            }

            var firstColumn = range.FirstColumn().ColumnNumber();
            var lastColumn = range.LastColumn().ColumnNumber();
            var firstRow = range.FirstRow().RowNumber();
            var lastRow = range.LastRow().RowNumber();

            int? headerRow = null;
            // The bound is inclusive, so up to 21 rows are checked. If the content starts at row
            // 3, rows 3 to 23 are searched, and a header row below that is reported as not found.
            for (var row = firstRow; row <= Math.Min(lastRow, firstRow + RowsSearchedForHeaders); row++)
            {
                var isHeader = Enumerable.Range(firstColumn, lastColumn - firstColumn + 1)
                    .Any(column => ProductImport.IsNameHeader(sheet.Cell(row, column).GetString()));
                if (isHeader)
                {
                    headerRow = row;
                    break;
                }
            }

            if (headerRow is null)
            {
                throw new ProductImportFileException(
                    "No se encontró la fila de títulos, con \"Nombre del producto\". Usa la plantilla o una lista exportada desde Productos.");
            }

            // Empty header cells stay as empty strings, so each header keeps the same position as
            // the matching cell in every row.
            var headers = Enumerable.Range(firstColumn, lastColumn - firstColumn + 1)
                .Select(column => sheet.Cell(headerRow.Value, column).GetString())
                .ToList();

            var rows = new List<ImportRow>();
            // Every row after the header row, up to the last used row, is included, blank ones
            // too. Each row carries its sheet row number.
            for (var row = headerRow.Value + 1; row <= lastRow; row++)
            {
                var cells = new List<ImportCell>(headers.Count);
                for (var column = firstColumn; column <= lastColumn; column++)
                {
                    cells.Add(ReadCell(sheet.Cell(row, column)));
                }

                rows.Add(new ImportRow(row, cells));
            }

            return new ImportTable(headers, rows);
        }
    }

    /// <summary>
    /// The text a cell shows, kept beside the typed number when the cell holds one.
    /// </summary>
    internal static ImportCell ReadCell(IXLCell cell)
    {
        XLCellValue value;
        try
        {
            value = cell.Value;
        }
        catch (Exception)
        {
            // A formula whose cached result is corrupt.
            return new ImportCell("fórmula", null, true);
        }
        // Only numbers get a typed value. Errors are flagged with their Excel code, and dates,
        // times and booleans are kept as invariant text with no number.
        return value.Type switch
        {
            XLDataType.Number => NumberCell(value.GetNumber()),
            XLDataType.Error => new ImportCell(ErrorCode(value.GetError()), null, true),
            XLDataType.Boolean => new ImportCell(value.GetBoolean() ? "true" : "false", null, false),
            XLDataType.DateTime => new ImportCell(value.GetDateTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), null, false),
            XLDataType.TimeSpan => new ImportCell(value.GetTimeSpan().ToString("c", CultureInfo.InvariantCulture), null, false),
            _ => new ImportCell(cell.GetFormattedString(), null, false),
        };
    }

    private static ImportCell NumberCell(double number)
    {
        // The limit sits just below decimal's maximum of about 7.92e28, so Convert.ToDecimal
        // cannot overflow here. NaN and infinities are excluded as well.
        if (double.IsFinite(number) && Math.Abs(number) < 7.9e28)
        {
            // Convert.ToDecimal keeps 15 significant digits, so a value of 12.5 becomes the text
            // "12.5" together with the number 12.5m.
            var moneyValue = Convert.ToDecimal(number);
            return new ImportCell(moneyValue.ToString(CultureInfo.InvariantCulture), moneyValue, false);
        }

        // Values out of range keep only their text, and their number is null.
        return new ImportCell(number.ToString(CultureInfo.InvariantCulture), null, false);
    }

    /// <summary>
    /// Maps each error to the code Excel shows in the cell. Any other error becomes "#ERROR".
    /// </summary>
    private static string ErrorCode(XLError error) => error switch
    {
        XLError.NoValueAvailable => "#N/A",
        XLError.CellReference => "#REF!",
        XLError.IncompatibleValue => "#VALUE!",
        XLError.DivisionByZero => "#DIV/0!",
        XLError.NameNotRecognized => "#NAME?",
        XLError.NumberInvalid => "#NUM!",
        XLError.NullValue => "#NULL!",
        _ => "#ERROR",
    };
}
