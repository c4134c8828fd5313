/*
 * Writes Excel workbooks with ClosedXML for the app's exports: products (as a list or as an empty
 * import template), customers, product and customer ledgers, the sales record, a cash session
 * report and a multi-sheet sales report. Each public method fills a new workbook from the data it
 * receives, with merged title rows, a coloured header row, one row per item and a grey footer, and
 * then saves it to the given path. Column counts are settled before the title is written, so the
 * merges span the whole table, and optional columns shift the ones after them. The sales report
 * sheets share small heading, number and footer helpers. The cash report stacks its sections on
 * one sheet through a running row counter.
 */
using System.Globalization;
using ClosedXML.Excel;
using WeldeRia.Domain.Text;

namespace WeldeRia.WPF.Services
{
    public class ExcelExportService
    {
        /// <summary>
        /// Header row of the product sheet, with data starting on the row after it. The drop-down
        /// lists and the template's column guide are placed relative to this row.
        /// </summary>
        internal const int ProductsHeaderRow = 4;
        /// <summary>
        /// How many rows below the header get the drop-down lists. With header row 4, the lists
        /// cover rows 5 to 10004, however many products are exported.
        /// </summary>
        internal const int ProductsPreparedRows = 10000;
        /// <summary>
        /// Header text used both to drop the cost column and to find where it lands. It must match
        /// the matching ProductColumns entry exactly, or the cost column is neither removed nor
        /// found.
        /// </summary>
        private const string CostColumnTitle = "Precio de costo";
        /// <summary>
        /// Header row of every sales report sheet. WriteReportHeading always returns it, and
        /// FinishReportSheet measures widths from it down, so the title, period and generation rows
        /// (1 to 3) never set column widths.
        /// </summary>
        private const int ReportSheetFirstRow = 5;

        /// <summary>
        /// Encabezado, explicación y formato numérico de cada columna de la hoja de productos, en su orden.
        /// </summary>
        private static readonly (string Header, string Guidance, string? NumberFormat)[] ProductColumns =
        [
            ("Código", "Opcional. El de barras o uno inventado por ti, como GAS01. Si ya es de un producto, lo actualiza; si no, crea uno nuevo.", "@"),
            ("Nombre del producto", "Obligatorio. Hasta 100 caracteres.", null),
            ("Precio unitario", "Obligatorio, mayor que 0. A granel: el precio por kilo, litro o metro.", "#,##0.00"),
            ("Precio por mayor", "Opcional. Si lo pones, completa también \"Por mayor desde\".", "#,##0.00"),
            ("Por mayor desde", "La cantidad desde la que se cobra el precio por mayor.", null),
            ("Precio de costo", "Opcional. Lo que te cuesta a ti.", "#,##0.00"),
            ("Stock", "Opcional. Para productos nuevos, o uno que empieza a controlar stock: el de los demás no cambia.", null),
            ("Controlar stock", "Sí o No, de la lista. Vacío: Sí. No: el producto no lleva stock y se vende siempre.", null),
            ("Se vende por", "Unidad o A granel, de la lista. Vacío: Unidad.", null),
            ("Categoría", "Opcional. Si no existe, se crea.", null),
            ("Estado", "Activo o Inactivo, de la lista. Vacío: Activo.", null),
        ];

        /// <summary>
        /// Light grey fill for the sales report header cells. It is shared by every sheet that
        /// WriteReportHeaders writes to.
        /// </summary>
        private static readonly XLColor ReportHeaderFill = XLColor.FromHtml ("EEEEEE");

        /// <summary>
        /// Las fechas se muestran según la cultura del equipo.
        /// </summary>
        private static DateTimeDisplay Dates => DateTimeDisplayService.Current;

        /// <summary>
        /// La hoja de productos; withCost decide si lleva la columna "Precio de costo".
        /// </summary>
        public void ExportProductsToExcel (IEnumerable<ProductExportData> products,
            string filePath, DateTime generationDate, bool withCost = true)
        {
            // A list gets no column guide, and withCost passes straight through, so callers can
            // leave cost prices out of the file.
            WriteProductsWorkbook ("Lista de productos", products, false, withCost, filePath, generationDate);
        }

        /// <summary>
        /// La misma hoja de productos, vacía y con la guía de qué va en cada columna a la derecha.
        /// </summary>
        public void WriteProductImportTemplate (string filePath, DateTime generationDate)
        {
            // An empty product sequence gives headers, drop-downs and column formats with no data
            // rows. Cost is always included here, so the guide (which lists every ProductColumns
            // entry) matches the table column for column.
            WriteProductsWorkbook ("Plantilla de productos", Array.Empty<ProductExportData> (), true, true,
                filePath, generationDate);
        }

        /// <summary>
        /// La lista y la plantilla se escriben con esta, así no pueden divergir: la plantilla es la hoja
        /// de la lista vacía y con la guía de columnas.
        /// </summary>
        private static void WriteProductsWorkbook (string title, IEnumerable<ProductExportData> products,
            bool isTemplate, bool withCost, string filePath, DateTime generationDate)
        {
            // Keeps the column definitions in order and removes only the cost entry when withCost
            // is false. That gives 11 columns with cost and 10 without, and every column after
            // cost moves one place left. columnCount drives the title merges and where the
            // template guide starts.
            var productColumns = ProductColumns.Where (column => withCost || column.Item1 != CostColumnTitle).ToArray ();
            var columnCount = productColumns.Length;

            // Se buscan por nombre, no por posición: "Stock" y las que le siguen se mueven según
            // lleve o no la columna de costo.
            int CostColumnIndex () => Array.FindIndex (productColumns, column => column.Item1 == CostColumnTitle) + 1;
            // Each finder returns a 1-based column number, or 0 when the header is absent because
            // FindIndex gives -1. Stock is column 7 with cost and column 6 without.
            // CostColumnIndex returning 0 is what the data loop checks to skip cost.
            int StockColumnIndex () => Array.FindIndex (productColumns, column => column.Item1 == "Stock") + 1;
            int ManagesStockColumnIndex () => Array.FindIndex (productColumns, column => column.Item1 == "Controlar stock") + 1;
            int SoldByColumnIndex () => Array.FindIndex (productColumns, column => column.Item1 == "Se vende por") + 1;
            int CategoryColumnIndex () => Array.FindIndex (productColumns, column => column.Item1 == "Categoría") + 1;
            int StatusColumnIndex () => Array.FindIndex (productColumns, column => column.Item1 == "Estado") + 1;

            // The workbook is disposed when the method returns, after SaveAs has written it.
            using var workbook = new XLWorkbook ();
            var worksheet = workbook.Worksheets.Add ("Productos");

            // === Datos del encabezado ===
            var titleCell = worksheet.Cell ("A1");
            // The title text differs between list and template. Rows 1 to 3 are each merged across
            // all columnCount columns, so their centred text spans the table.
            titleCell.Value = title;
            titleCell.Style.Font.SetFontSize (16);
            titleCell.Style.Font.SetBold ();
            titleCell.Style.Font.FontColor = XLColor.FromHtml ("1565C0");
            titleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range (1, 1, 1, columnCount).Merge ();

            var dateCell = worksheet.Cell ("A2");
            // Dates reads DateTimeDisplayService.Current on every access, so the generation time
            // follows the display settings current at export time.
            dateCell.Value = $"Generado automáticamente por WeldeRia el {Dates.DateAndTime (generationDate)}";
            dateCell.Style.Font.SetFontSize (9);
            dateCell.Style.Font.FontColor = XLColor.Gray;
            dateCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range (2, 1, 2, columnCount).Merge ();

            var noteCell = worksheet.Cell ("A3");
            // The third line tells a template user what to fill in and a list user how to bring an
            // edited list back. Both versions go into A3 and are merged across the table like the
            // title.
            noteCell.Value = isTemplate
                ? "Una fila por producto. Obligatorio: Nombre del producto y Precio unitario. Qué va en cada columna, a la derecha de la tabla →"
                : "Solo si vas a importar: para cambiar varios productos a la vez, edita esta lista y súbela en Productos → Más → Importar desde Excel. WeldeRia la revisa antes de guardar.";
            noteCell.Style.Font.SetFontSize (9);
            noteCell.Style.Font.FontColor = XLColor.FromHtml ("475569");
            noteCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range (3, 1, 3, columnCount).Merge ();

            // === Cabeceras ===
            for (var col = 1; col <= columnCount; col++)
            {
                // Each column's header and optional number format come from the same tuple, so the
                // order of ProductColumns is the column order. The guidance text is only used by
                // the template guide.
                var (header, _, numberFormat) = productColumns[col - 1];
                var h = worksheet.Cell (4, col);
                h.Value = header;
                h.Style.Font.SetBold ();
                h.Style.Font.FontColor = XLColor.White;
                h.Style.Fill.BackgroundColor = XLColor.FromHtml ("1565C0");
                h.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // El código, los precios y el costo llevan su formato en toda la columna.
                if (numberFormat is not null)
                {
                    // The format is set on the whole column, not just the rows written here, so
                    // rows a user types in later get it too. "@" keeps codes as text, and
                    // "#,##0.00" shows prices with grouping and two decimals.
                    worksheet.Column (col).Style.NumberFormat.Format = numberFormat;
                }
            }

            // === Columnas con opciones cerradas, con la misma lista que la app sabe leer ===
            AddChoiceList (worksheet, ManagesStockColumnIndex (), "Sí", "No");
            // The three drop-downs are placed by header name, so they follow their columns whether
            // or not cost is present. Their values are the same words the data loop writes, such
            // as "Activo" and "Inactivo" for status.
            AddChoiceList (worksheet, SoldByColumnIndex (), "Unidad", "A granel");
            AddChoiceList (worksheet, StatusColumnIndex (), "Activo", "Inactivo");

            // === Datos ===
            var currentRow = 5;
            // Column numbers are looked up once, before the loop. costColumn is 0 when withCost is
            // false, and the loop uses that to skip cost.
            var costColumn = CostColumnIndex ();
            var stockColumn = StockColumnIndex ();
            var managesStockColumn = ManagesStockColumnIndex ();
            var soldByColumn = SoldByColumnIndex ();
            var categoryColumn = CategoryColumnIndex ();
            var statusColumn = StatusColumnIndex ();

            // For the template the sequence is empty, no data rows are written and currentRow
            // stays at 5.
            foreach (var product in products)
            {
                // El código va tal cual está guardado.
                if (product.Barcode is { } barcode)
                {
                    // Code, name, unit price, wholesale price and wholesale minimum come before
                    // the cost column and never move, so columns 1 to 5 are written by number. A
                    // null barcode leaves column 1 empty.
                    worksheet.Cell(currentRow, 1).SetValue(barcode);
                }

                worksheet.Cell (currentRow, 2).Value = product.ProductName;
                var unitPriceCell = worksheet.Cell (currentRow, 3);
                unitPriceCell.Value = product.UnitPrice;
                unitPriceCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                var wholesalePriceCell = worksheet.Cell (currentRow, 4);
                wholesalePriceCell.Value = product.WholesalePrice;
                wholesalePriceCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                // Por mayor desde: vacía si el producto no la tiene.
                var wholesaleMinimumCell = worksheet.Cell (currentRow, 5);
                if (product.WholesaleMinimum is {} wholesaleMinimum)
                {
                    wholesaleMinimumCell.Value = wholesaleMinimum;
                }
                wholesaleMinimumCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                // With withCost false, costColumn is 0 and no cost cell is written. With it true,
                // the cost goes in column 6, right aligned like the other prices.
                if (costColumn > 0)
                {
                    var costCell = worksheet.Cell (currentRow, costColumn);
                    costCell.Value = product.CostPrice;
                    costCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }
                var stockCell = worksheet.Cell (currentRow, stockColumn);
                // Stock is written only for products that track it. The centring below is applied
                // either way, so the column looks uniform.
                if (product.TracksStock)
                {
                    // Sin control de stock la celda queda vacía.
                    stockCell.Value = product.Stock;
                }
                stockCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                var managesStockCell = worksheet.Cell (currentRow, managesStockColumn);
                // TracksStockLabel and SoldByLabel come ready-made from the export data and fill
                // the columns whose drop-downs accept only the listed words.
                managesStockCell.Value = product.TracksStockLabel;
                managesStockCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                var soldByCell = worksheet.Cell (currentRow, soldByColumn);
                soldByCell.Value = product.SoldByLabel;
                soldByCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // A product with no category is exported as "Sin categoría" rather than as an
                // empty cell.
                worksheet.Cell (currentRow, categoryColumn).Value = product.CategoryName ?? "Sin categoría";

                var statusCell = worksheet.Cell (currentRow, statusColumn);
                // The bool status becomes one of the two words offered in the Estado drop-down.
                statusCell.Value = product.Status ? "Activo" : "Inactivo";
                statusCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                currentRow++;
            }

            // === Formato ===
            worksheet.SheetView.FreezeRows (4);

            // Rows 1 to 4 are frozen, so the title, notes and headers stay in view. Widths are
            // measured only from the header row to the last data row, which leaves out the merged
            // title rows. With three products currentRow ends at 8 and the range is 4 to 7; with
            // none, Math.Max gives 5 and only row 4 counts.
            var dataEndRow = Math.Max (currentRow, 5);
            for (var col = 1; col <= columnCount; col++)
            {
                worksheet.Column (col).AdjustToContents (4, dataEndRow - 1);
            }

            // Código y nombre con un ancho mínimo.
            worksheet.Column (1).Width = Math.Max (worksheet.Column (1).Width, 16);
            // These minimums only widen a narrow column; a wider measured width is kept.
            worksheet.Column (2).Width = Math.Max (worksheet.Column (2).Width, 32);

            if (isTemplate)
            {
                // The guide starts two columns past the table, leaving one spacer column. With 11
                // columns the spacer is column 12 and the guide fills columns 13 and 14.
                WriteColumnGuide (worksheet, columnCount + 2);
            }

            // Everything up to here is built in memory; this call writes the workbook to filePath.
            workbook.SaveAs (filePath);
        }

        /// <summary>
        /// Qué va en cada columna de la plantilla, a la derecha de la tabla y separada de ella por una
        /// columna angosta.
        /// </summary>
        private static void WriteColumnGuide (IXLWorksheet worksheet, int firstColumn)
        {
            // The spacer column is narrowed to 3 so the guide sits close to the table but clearly
            // apart from it.
            worksheet.Column (firstColumn - 1).Width = 3;

            // The guide title shares the product header row and is merged over both guide columns.
            var guideTitle = worksheet.Range (ProductsHeaderRow, firstColumn, ProductsHeaderRow, firstColumn + 1).Merge ();
            guideTitle.Value = "Qué va en cada columna";
            guideTitle.Style.Font.SetBold ();
            guideTitle.Style.Font.FontColor = XLColor.FromHtml ("1565C0");
            guideTitle.Style.Fill.BackgroundColor = XLColor.FromHtml ("E3F2FD");

            var row = ProductsHeaderRow + 1;
            // Writes every ProductColumns entry, cost included, one row each starting at row 5.
            // The 11 entries fill rows 5 to 15, with the header in bold and its explanation beside
            // it.
            foreach (var (header, guidance, _) in ProductColumns)
            {
                var nameCell = worksheet.Cell (row, firstColumn);
                nameCell.Value = header;
                nameCell.Style.Font.SetBold ();
                nameCell.Style.Font.FontColor = XLColor.FromHtml ("334155");

                var valueCell = worksheet.Cell (row, firstColumn + 1);
                valueCell.Value = guidance;
                valueCell.Style.Font.FontColor = XLColor.FromHtml ("475569");
                row++;
            }

            // Nombre y explicación se juzgan por sí mismos, ninguno por la fila donde estaría un dato.
            worksheet.Column (firstColumn).AdjustToContents (ProductsHeaderRow + 1, row - 1);
            worksheet.Column (firstColumn + 1).AdjustToContents (ProductsHeaderRow + 1, row - 1);
        }

        /// <summary>
        /// Lista desplegable en las celdas de datos de una columna. La fuente va entre comillas, que es
        /// como ClosedXML la lee cuando no es un rango de celdas.
        /// </summary>
        private static void AddChoiceList (IXLWorksheet worksheet, int column, params string[] values)
        {
            // The validation covers one column's data area, rows 5 to 10004, whether those rows
            // hold products or are still empty.
            var validation = worksheet.Range (ProductsHeaderRow + 1, column, ProductsHeaderRow + ProductsPreparedRows, column).CreateDataValidation ();
            // The values become one quoted, comma-separated list, such as "Sí,No", and the second
            // argument asks for the in-cell drop-down arrow.
            validation.List ($"\"{string.Join (",", values)}\"", true);
            validation.IgnoreBlanks = true;
            validation.ShowErrorMessage = true;
            // With the Stop style, Excel rejects a typed value outside the list. IgnoreBlanks
            // still lets a cell stay empty, which the guide treats as the default value.
            validation.ErrorStyle = XLErrorStyle.Stop;
            validation.ErrorTitle = "Valor no válido";
            // The choices are joined with " o ", so a two-value list reads "Elige Sí o No de la
            // lista."
            validation.ErrorMessage = $"Elige {string.Join (" o ", values)} de la lista.";
        }
        /// <summary>
        /// Uses six fixed columns, so every merge spans 6. Headers are on row 4 and customers
        /// follow one per row from row 5, with one blank row between the last customer and the
        /// footer.
        /// </summary>
        public void ExportCustomersToExcel(IEnumerable<CustomerExportData> customers,
            string filePath, DateTime generationDate)
        {
            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("Clientes");

                var titleCell = worksheet.Cell("A1");
                titleCell.Value = "Lista de clientes";
                titleCell.Style.Font.SetFontSize(16);
                titleCell.Style.Font.SetBold();
                titleCell.Style.Font.FontColor = XLColor.FromHtml("1565C0");
                titleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Range(1, 1, 1, 6).Merge();

                var dateCell = worksheet.Cell("A2");
                dateCell.Value = $"Generado el: {Dates.DateAndTimeWithSeconds (generationDate)}";
                dateCell.Style.Font.SetFontSize(9);
                dateCell.Style.Font.FontColor = XLColor.Gray;
                dateCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Range(2, 1, 2, 6).Merge();

                var headerRow = 4;
                var headers = new[] { "Nombre del cliente", "Teléfono", "Correo",
                "Dirección", "Nota", "Deuda" };

                for (int col = 1; col <= headers.Length; col++)
                {
                    var cell = worksheet.Cell(headerRow, col);
                    cell.Value = headers[col - 1];
                    cell.Style.Font.SetBold();
                    cell.Style.Font.FontColor = XLColor.White;
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml("1565C0");
                    cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    cell.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }

                var currentRow = headerRow + 1;
                foreach (var customer in customers)
                {
                    var nameCell = worksheet.Cell(currentRow, 1);
                    nameCell.Value = customer.CustomerName;
                    nameCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    var phoneCell = worksheet.Cell(currentRow, 2);
                    // The phone column cell is given the text format so Excel keeps treating it as
                    // text when it is edited. A null phone leaves the formatted cell empty.
                    phoneCell.Style.NumberFormat.Format = "@"; // texto, no número
                    if (customer.Phone is { } phone)
                    {
                        phoneCell.Value = phone;
                    }
                    phoneCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    var emailCell = worksheet.Cell(currentRow, 3);
                    // A missing email, address or note becomes an empty string, so every row still
                    // gets its bordered cell.
                    emailCell.Value = customer.Email ?? string.Empty;
                    emailCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    var addressCell = worksheet.Cell(currentRow, 4);
                    addressCell.Value = customer.Address ?? string.Empty;
                    addressCell.Style.Alignment.WrapText = true;
                    addressCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    var noteCell = worksheet.Cell(currentRow, 5);
                    noteCell.Value = customer.Note ?? string.Empty;
                    noteCell.Style.Alignment.WrapText = true;
                    noteCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    var debtCell = worksheet.Cell(currentRow, 6);
                    // The balance goes in as a number with two decimals, so the Deuda column can
                    // be summed in Excel.
                    debtCell.Value = customer.Balance;
                    debtCell.Style.NumberFormat.Format = "#,##0.00";
                    debtCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    debtCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                    currentRow++;
                }

                // The footer goes at currentRow + 1. With two customers, data ends on row 6, row 7
                // stays blank and the footer lands on row 8, merged over the six columns.
                var footerCell = worksheet.Cell(currentRow + 1, 1);
                footerCell.Value = "Generado automáticamente por WeldeRia";
                footerCell.Style.Font.SetFontSize(9);
                footerCell.Style.Font.FontColor = XLColor.Gray;
                footerCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Range(currentRow + 1, 1, currentRow + 1, 6).Merge();

                // Name, phone, email and debt are fitted to their content. Address and note get a
                // fixed width of 40 and rely on wrapping, so long text makes the row taller rather
                // than the column wider.
                var columnsToAdjust = new[] { 1, 2, 3, 6 };
                foreach (var col in columnsToAdjust)
                {
                    worksheet.Column(col).AdjustToContents();
                }
                worksheet.Column(4).Width = 40;
                worksheet.Column(5).Width = 40;

                workbook.SaveAs(filePath);
            }
        }

        /// <summary>
        ///  Productos: cada fila es un movimiento
        /// </summary>
        public void ExportProductKardexToExcel(
        IEnumerable<ProductKardexExportData> movements,
        string filePath,
        DateTime generationDate,
        string filterDescription)
        {
            // Uses a fixed seven-column layout. Title, generation time and the caller's filter
            // text sit on rows 1 to 3, merged from A to G, row 4 is blank, headers are on row 5
            // and movements start on row 6.
            using var workbook = new XLWorkbook();

            var worksheet =
                workbook.Worksheets.Add("Kardex productos");

            // =========================
            // Título
            // =========================

            var titleCell =
                worksheet.Cell("A1");

            titleCell.Value =
                "Kardex de productos";

            titleCell.Style.Font.SetFontSize(16);
            titleCell.Style.Font.SetBold();
            titleCell.Style.Font.FontColor =
                XLColor.FromHtml("1565C0");

            titleCell.Style.Alignment.Horizontal =
                XLAlignmentHorizontalValues.Center;

            worksheet.Range("A1:G1").Merge();

            // =========================
            // Subtítulo
            // =========================

            var dateCell =
                worksheet.Cell("A2");

            dateCell.Value =
                $"Generado el: {Dates.DateAndTimeWithSeconds (generationDate)}";

            dateCell.Style.Font.SetFontSize(9);
            dateCell.Style.Font.FontColor =
                XLColor.Gray;

            dateCell.Style.Alignment.Horizontal =
                XLAlignmentHorizontalValues.Center;

            worksheet.Range("A2:G2").Merge();

            // =========================
            // Filtros aplicados
            // =========================

            var filterCell =
                worksheet.Cell("A3");

            filterCell.Value = filterDescription;

            filterCell.Style.Font.SetFontSize(9);
            filterCell.Style.Font.FontColor =
                XLColor.Gray;

            filterCell.Style.Alignment.Horizontal =
                XLAlignmentHorizontalValues.Center;

            worksheet.Range("A3:G3").Merge();

            // =========================
            // Headers
            // =========================

            var headerRow = 5;

            var headers = new[]
            {
            "Fecha",
            "Tipo",
            "Nombre del producto",
            "Cantidad",
            "Stock antes",
            "Stock después",
            "Motivo"
        };

            for (int col = 1;
                 col <= headers.Length;
                 col++)
            {
                var cell =
                    worksheet.Cell(
                        headerRow,
                        col);

                cell.Value =
                    headers[col - 1];

                cell.Style.Font.SetBold();

                cell.Style.Font.FontColor =
                    XLColor.White;

                cell.Style.Fill.BackgroundColor =
                    XLColor.FromHtml("1565C0");

                cell.Style.Border.OutsideBorder =
                    XLBorderStyleValues.Thin;

                cell.Style.Border.InsideBorder =
                    XLBorderStyleValues.Thin;

                cell.Style.Alignment.Horizontal =
                    XLAlignmentHorizontalValues.Center;
            }

            // =========================
            // Datos
            // =========================

            var currentRow =
                headerRow + 1;

            foreach (var movement in movements)
            {
                // Fecha
                var dateTimeCell =
                    worksheet.Cell(
                        currentRow,
                        1);

                // The movement time is written as a date value with an Excel format taken from
                // Dates, so the column can be sorted and filtered as dates.
                dateTimeCell.Value =
                    movement
                        .MovementDateTimeLocal;

                dateTimeCell.Style
                    .NumberFormat
                    .Format = Dates.ExcelFormat (true);

                dateTimeCell.Style.Border
                    .OutsideBorder =
                    XLBorderStyleValues.Thin;

                // Tipo
                var typeCell =
                    worksheet.Cell(
                        currentRow,
                        2);

                typeCell.Value =
                    movement
                        .MovementTypeLabel;

                typeCell.Style.Border
                    .OutsideBorder =
                    XLBorderStyleValues.Thin;

                typeCell.Style.Alignment
                    .Horizontal =
                    XLAlignmentHorizontalValues.Center;

                // Producto
                var productCell =
                    worksheet.Cell(
                        currentRow,
                        3);

                // The product name is the snapshot stored with the movement, written as it was
                // recorded.
                productCell.Value =
                    movement
                        .ProductNameSnapshot;

                productCell.Style.Border
                    .OutsideBorder =
                    XLBorderStyleValues.Thin;

                // Cantidad
                var quantityCell =
                    worksheet.Cell(
                        currentRow,
                        4);

                quantityCell.Value =
                    movement.Quantity;

                quantityCell.Style.Border
                    .OutsideBorder =
                    XLBorderStyleValues.Thin;

                quantityCell.Style.Alignment
                    .Horizontal =
                    XLAlignmentHorizontalValues.Center;

                // Stock antes
                var stockBeforeCell =
                    worksheet.Cell(
                        currentRow,
                        5);

                // Stock before and after come straight from the movement, so each step is shown
                // without recomputing quantities.
                stockBeforeCell.Value =
                    movement.StockSnapshot;

                stockBeforeCell.Style.Border
                    .OutsideBorder =
                    XLBorderStyleValues.Thin;

                stockBeforeCell.Style.Alignment
                    .Horizontal =
                    XLAlignmentHorizontalValues.Center;

                // Stock después
                var stockAfterCell =
                    worksheet.Cell(
                        currentRow,
                        6);

                stockAfterCell.Value =
                    movement
                        .StockAfterMovement;

                stockAfterCell.Style.Border
                    .OutsideBorder =
                    XLBorderStyleValues.Thin;

                stockAfterCell.Style.Alignment
                    .Horizontal =
                    XLAlignmentHorizontalValues.Center;

                // Motivo
                var reasonCell =
                    worksheet.Cell(
                        currentRow,
                        7);

                // A null, empty or whitespace-only reason shows "No especificado" instead of a
                // blank cell.
                reasonCell.Value =
                    string.IsNullOrWhiteSpace(
                        movement.Reason)
                    ? "No especificado"
                    : movement.Reason;

                reasonCell.Style.Border
                    .OutsideBorder =
                    XLBorderStyleValues.Thin;

                currentRow++;
            }

            // =========================
            // Pie
            // =========================

            var footerCell =
                worksheet.Cell(currentRow + 1, 1);

            // As on the other sheets, one blank row separates the last movement from the merged
            // footer.
            footerCell.Value =
                "Generado automáticamente por WeldeRia";

            footerCell.Style.Font.SetFontSize(9);
            footerCell.Style.Font.FontColor =
                XLColor.Gray;

            footerCell.Style.Alignment
                .Horizontal =
                XLAlignmentHorizontalValues.Center;

            worksheet.Range(
                currentRow + 1,
                1,
                currentRow + 1,
                7)
                .Merge();

            // All seven columns are fitted to their content.
            for (int col = 1; col <= 7; col++)
            {
                worksheet.Column(col)
                    .AdjustToContents();
            }

            workbook.SaveAs(filePath);
        }
        /// <summary>
        /// The columns depend on two options: a Usuario column when showsUsers is true, and a
        /// Redondeo column when any sale has non-zero cash rounding. Returns go on a second sheet
        /// only when the returns list is not empty.
        /// </summary>
        public void ExportSalesRecordToExcel(
        IEnumerable<SalesRecordExportData> sales,
        IReadOnlyList<SaleReturnExportData> returns,
        string filePath,
        DateTime generationDate,
        string filterDescription,
        string currencySymbol,
        bool showsUsers = false)
    {
        using var workbook = new XLWorkbook();

            var worksheet =
                workbook.Worksheets.Add("Registro de ventas");

            // La cantidad de columnas se necesita antes de escribir el título, que se combina a lo
            // ancho de toda la tabla.
            sales = [.. sales];
            // sales was copied into a collection just above, so this scan and the later row loop
            // see the same items and the source is enumerated only once. A single non-zero
            // rounding anywhere adds the column to every row.
            var rounded = sales.Any (sale => sale.CashRounding != 0m);
            var showsUsersColumn = showsUsers ? 1 : 0;
            var roundedColumn = rounded ? 1 : 0;
            // With users shown and rounding present, the count is 8 + 1 + 1 = 10 columns, the same
            // count as the header list built below.
            var totalColumns = 8 + showsUsersColumn + roundedColumn;  // #, Fecha, Método, Cliente, (Usuario), Descuento, (Redondeo), Total, Devolución, Referencia
            // The currency symbol becomes a quoted literal in front of the number. With "$" as the
            // symbol, 1234.5 shows as "$ 1,234.50".
            var moneyFormat = $"\"{currencySymbol} \"#,##0.00";

            var titleCell = worksheet.Cell(1, 1);
            titleCell.Value = "Registro de ventas";
            titleCell.Style.Font.SetFontSize(16);
            titleCell.Style.Font.SetBold();
            titleCell.Style.Font.FontColor = XLColor.FromHtml("1565C0");
            titleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range(1, 1, 1, totalColumns).Merge();

            var dateCell = worksheet.Cell(2, 1);
            dateCell.Value = $"Generado el: {Dates.DateAndTimeWithSeconds (generationDate)}";
            dateCell.Style.Font.SetFontSize(9);
            dateCell.Style.Font.FontColor = XLColor.Gray;
            dateCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range(2, 1, 2, totalColumns).Merge();

            var filterCell = worksheet.Cell(3, 1);
            filterCell.Value = filterDescription;
            filterCell.Style.Font.SetFontSize(9);
            filterCell.Style.Font.FontColor = XLColor.Gray;
            filterCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range(3, 1, 3, totalColumns).Merge();

            var headerRow = 5;
            // "Usuario" solo si se muestran los usuarios, y "Redondeo" solo si alguna venta lo tiene.
        var headers = new List<string> { "N.º de venta", "Fecha", "Método de pago", "Cliente" };

        // The header order must match the column positions the row loop computes, or values land
        // under the wrong headers.
        if (showsUsers)
        {
            headers.Add("Usuario");
        }

        headers.Add("Descuento");

        if (rounded)
        {
            headers.Add("Redondeo");
        }

        headers.AddRange(["Total", "Devolución", "Referencia"]);

        var columnHeaders = headers.ToArray();

        for (int col = 1; col <= columnHeaders.Length; col++)
        {
            var cell = worksheet.Cell(headerRow, col);
            cell.Value = columnHeaders[col - 1];
            cell.Style.Font.SetBold();
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("1565C0");
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }

        var currentRow = headerRow + 1;
        foreach (var sale in sales)
        {
            var numberCell = worksheet.Cell(currentRow, 1);
            numberCell.Value = sale.SaleNumber;
            numberCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            numberCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            var dateTimeCell = worksheet.Cell(currentRow, 2);
            dateTimeCell.Value = sale.SaleDateTimeLocal;
            dateTimeCell.Style.NumberFormat.Format = Dates.ExcelFormat (false);
            dateTimeCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            var methodCell = worksheet.Cell(currentRow, 3);
            methodCell.Value = sale.PaymentMethod;
            methodCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            methodCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            var customerCell = worksheet.Cell(currentRow, 4);
            customerCell.Value = sale.CustomerName;
            customerCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            if (showsUsers)
            {
                // Usuario: al lado de "Cliente", solo cuando se muestran los usuarios.
                var userCell = worksheet.Cell(currentRow, 5);
                // A null user name writes an empty cell, which keeps the border.
                userCell.Value = sale.UserName ?? string.Empty;
                userCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            }

            // This is the first column after Cliente and the optional Usuario: 5 without users, 6
            // with them. Each later column adds one more, plus roundedColumn when rounding is
            // shown. With both options, discount is 6, rounding 7, total 8, return 9 and reference
            // 10.
            var totalAndDiscountColumn = 5 + showsUsersColumn;

            // Descuento en blanco cuando quedó en 0.
            var discountCell = worksheet.Cell(currentRow, totalAndDiscountColumn);
            // Only positive discounts are written. The money format and border still apply to the
            // empty cell.
            if (sale.DiscountAmount > 0m)
            {
                discountCell.Value = sale.DiscountAmount;
            }

            discountCell.Style.NumberFormat.Format = moneyFormat;
            discountCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            discountCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            if (rounded)
            {
                // Redondeo del efectivo: en blanco cuando fue 0, igual que el descuento.
                var roundingCell = worksheet.Cell(currentRow, totalAndDiscountColumn + 1);
                // The column exists because some sale was rounded, but this sale's zero stays
                // blank. Negative roundings are written as well, since any non-zero value passes.
                if (sale.CashRounding != 0m)
                {
                    roundingCell.Value = sale.CashRounding;
                }

                roundingCell.Style.NumberFormat.Format = moneyFormat;
                roundingCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                roundingCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            }

            var totalCell = worksheet.Cell(currentRow, totalAndDiscountColumn + 1 + roundedColumn);
            totalCell.Value = sale.TotalSaleAmount;
            totalCell.Style.NumberFormat.Format = moneyFormat;
            totalCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            totalCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            var returnCell = worksheet.Cell(currentRow, totalAndDiscountColumn + 2 + roundedColumn);
            returnCell.Value = sale.ReturnLabel;
            returnCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            returnCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            var referenceCell = worksheet.Cell(currentRow, totalAndDiscountColumn + 3 + roundedColumn);
            referenceCell.SetValue(sale.Reference);
            referenceCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            currentRow++;
        }

        // The merged footer goes one blank row below the last sale and spans totalColumns.
        var footerCell = worksheet.Cell(currentRow + 1, 1);
        footerCell.Value = "Generado automáticamente por WeldeRia";
        footerCell.Style.Font.SetFontSize(9);
        footerCell.Style.Font.FontColor = XLColor.Gray;
        footerCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        worksheet.Range(currentRow + 1, 1, currentRow + 1, totalColumns).Merge();

        for (int col = 1; col <= totalColumns; col++)
        {
            worksheet.Column(col).AdjustToContents();
        }

        // The returns sheet gets the same money format and filter text, so both sheets show the
        // currency the same way.
        if (returns.Count > 0)
        {
            AddReturnsWorksheet (workbook, returns, generationDate, filterDescription, moneyFormat);
        }

        workbook.SaveAs(filePath);
    }

        /// <summary>
        /// Segunda hoja: una fila por devolución, con su tipo, si vuelve al stock y cómo se devolvió.
        /// Solo se agrega cuando hay devoluciones que exportar.
        /// </summary>
        private static void AddReturnsWorksheet (
            XLWorkbook workbook,
            IReadOnlyList<SaleReturnExportData> returns,
            DateTime generationDate,
            string filterDescription,
            string totalFormat)
        {
            // Uses nine fixed columns. Headers are on row 5 and returns start on row 6, the same
            // layout as the sales sheet.
            var worksheet = workbook.Worksheets.Add ("Devoluciones");

            var headers = new[]
            {
                "Fecha",
                "N.º de venta",
                "Cliente",
                "Tipo",
                "Productos devueltos",
                "Vuelve al stock",
                "Cómo se devolvió",
                "Motivo",
                "Total devuelto"
            };
            var totalColumns = headers.Length;

            var title = worksheet.Cell (1, 1);
            title.Value = "Devoluciones";
            title.Style.Font.SetFontSize (16);
            title.Style.Font.SetBold ();
            title.Style.Font.FontColor = XLColor.FromHtml ("1565C0");
            title.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range (1, 1, 1, totalColumns).Merge ();

            var date = worksheet.Cell (2, 1);
            date.Value = $"Generado el: {Dates.DateAndTimeWithSeconds (generationDate)}";
            date.Style.Font.SetFontSize (9);
            date.Style.Font.FontColor = XLColor.Gray;
            date.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range (2, 1, 2, totalColumns).Merge ();

            var filter = worksheet.Cell (3, 1);
            // The caller's filter text gets a suffix stating that this sheet is filtered by the
            // return date.
            filter.Value = $"{filterDescription}  |  Por la fecha de la devolución";
            filter.Style.Font.SetFontSize (9);
            filter.Style.Font.FontColor = XLColor.Gray;
            filter.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range (3, 1, 3, totalColumns).Merge ();

            for (var column = 1; column <= totalColumns; column++)
            {
                var cell = worksheet.Cell (5, column);
                cell.Value = headers[column - 1];
                cell.Style.Font.SetBold ();
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml ("1565C0");
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            var currentRow = 6;
            foreach (var record in returns)
            {
                var dateCell = worksheet.Cell (currentRow, 1);
                dateCell.Value = record.ReturnDateTimeLocal;
                // The return time is written as a date value with an Excel format from Dates, as
                // on the sales sheet.
                dateCell.Style.NumberFormat.Format = Dates.ExcelFormat (false);

                var sale = worksheet.Cell (currentRow, 2);
                sale.Value = record.SaleNumber;
                sale.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                var customer = worksheet.Cell (currentRow, 3);
                customer.SetValue (record.CustomerName);

                var kind = worksheet.Cell (currentRow, 4);
                kind.SetValue (record.Kind);

                var products = worksheet.Cell (currentRow, 5);
                products.SetValue (record.Products);

                var stock = worksheet.Cell (currentRow, 6);
                stock.SetValue (record.BackToStock);
                stock.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                var how = worksheet.Cell (currentRow, 7);
                how.SetValue (record.HowReturned);

                var reason = worksheet.Cell (currentRow, 8);
                reason.SetValue (record.Reason);

                var total = worksheet.Cell (currentRow, 9);
                // The total uses the money format passed in from the sales sheet.
                total.Value = record.Total;
                total.Style.NumberFormat.Format = totalFormat;
                total.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                // The whole row gets outer and inner thin borders through one range, instead of
                // styling each cell.
                var rowRange = worksheet.Range (currentRow, 1, currentRow, totalColumns);
                rowRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                rowRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                currentRow++;
            }

            var footer = worksheet.Cell (currentRow + 1, 1);
            footer.Value = "Generado automáticamente por WeldeRia";
            footer.Style.Font.SetFontSize (9);
            footer.Style.Font.FontColor = XLColor.Gray;
            footer.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range (currentRow + 1, 1, currentRow + 1, totalColumns).Merge ();

            for (var column = 1; column <= totalColumns; column++)
            {
                worksheet.Column (column).AdjustToContents ();
            }
        }
        /// <summary>
        /// Uses the same layout as the product ledger: seven columns from A to G, headers on row 5,
        /// movements from row 6, and the footer after one blank row.
        /// </summary>
        public void ExportCustomerKardexToExcel(
        IEnumerable<CustomerKardexExportData> movements,
        string filePath,
        DateTime generationDate,
        string filterDescription,
        string currencySymbol)
        {
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Kardex clientes");

            var titleCell = worksheet.Cell("A1");
            titleCell.Value = "Kardex de deudas de clientes";
            titleCell.Style.Font.SetFontSize(16);
            titleCell.Style.Font.SetBold();
            titleCell.Style.Font.FontColor = XLColor.FromHtml("1565C0");
            titleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range("A1:G1").Merge();

            var dateCell = worksheet.Cell("A2");
            dateCell.Value = $"Generado el: {Dates.DateAndTimeWithSeconds (generationDate)}";
            dateCell.Style.Font.SetFontSize(9);
            dateCell.Style.Font.FontColor = XLColor.Gray;
            dateCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range("A2:G2").Merge();

            var filterCell = worksheet.Cell("A3");
            filterCell.Value = filterDescription;
            filterCell.Style.Font.SetFontSize(9);
            filterCell.Style.Font.FontColor = XLColor.Gray;
            filterCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range("A3:G3").Merge();

            var headerRow = 5;
            var headers = new[]
            {
            "Fecha", "Tipo", "Nombre del cliente", "Detalle",
            "Monto", "Saldo antes", "Saldo después"
        };
            for (int col = 1; col <= headers.Length; col++)
            {
                var cell = worksheet.Cell(headerRow, col);
                cell.Value = headers[col - 1];
                cell.Style.Font.SetBold();
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("1565C0");
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            // The money format is built from the caller's currency symbol and applied to the
            // amount and both balances.
            var moneyFormat = $"\"{currencySymbol} \"#,##0.00";
            var currentRow = headerRow + 1;
            foreach (var movement in movements)
            {
                var dateTimeCell = worksheet.Cell(currentRow, 1);
                dateTimeCell.Value = movement.MovementDateTimeLocal;
                dateTimeCell.Style.NumberFormat.Format = Dates.ExcelFormat (true);
                dateTimeCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                var typeCell = worksheet.Cell(currentRow, 2);
                typeCell.Value = movement.MovementTypeLabel;
                typeCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                typeCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                var customerCell = worksheet.Cell(currentRow, 3);
                customerCell.Value = movement.CustomerNameSnapshot;
                customerCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                var detailCell = worksheet.Cell(currentRow, 4);
                detailCell.Value = movement.Detail;
                detailCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                detailCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Amount, balance before and balance after go in columns 5, 6 and 7, in that
                // order, each with the money format and right alignment.
                var amounts = new[]
                {
                movement.Amount, movement.BalanceBefore, movement.BalanceAfter
            };
                for (int i = 0; i < amounts.Length; i++)
                {
                    var amountCell = worksheet.Cell(currentRow, 5 + i);
                    amountCell.Value = amounts[i];
                    amountCell.Style.NumberFormat.Format = moneyFormat;
                    amountCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    amountCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }

                currentRow++;
            }

            var footerCell = worksheet.Cell(currentRow + 1, 1);
            footerCell.Value = "Generado automáticamente por WeldeRia";
            footerCell.Style.Font.SetFontSize(9);
            footerCell.Style.Font.FontColor = XLColor.Gray;
            footerCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range(currentRow + 1, 1, currentRow + 1, 7).Merge();

            for (int col = 1; col <= 7; col++)
            {
                worksheet.Column(col).AdjustToContents();
            }

            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// Corte de caja en Excel: una hoja con sus bloques apilados, y con cada dato en su celda para
        /// poder filtrar y sumar.
        /// </summary>
        public void ExportCashSessionReportToExcel(CashSessionReportExportData report, string filePath, DateTime generationDate)
        {
            // True when the report has per-currency cash lines or any payment group in a foreign
            // currency. It switches the title, section titles and payment headers to black text,
            // and the payment headers to a grey fill.
            var otherCurrencies = report.CurrencyLines.Count > 0 || report.SalesByPaymentMethod.Any (part => part.CurrencyCode is not null);
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Corte de caja");

            // Distinct foreign currency codes from the payment groups, sorted. Each one becomes an
            // extra column after Total in the payment table, and its position in this list gives
            // its column.
            var currencies = report.SalesByPaymentMethod.Where (part => part.CurrencyCode is not null).Select (part => part.CurrencyCode!).Distinct ().OrderBy (code => code).ToList ();
            // Every merged line spans the widest table on the sheet. Operations need 5 columns, or
            // 6 with users; the cash count needs 1 plus one per currency line; payments need 3
            // plus one per foreign code. With users shown, two currency lines and one foreign
            // code, the width is max(6, max(3, 4)) = 6.
            var totalColumns = Math.Max (report.ShowsUsers ? 6 : 5, Math.Max (report.CurrencyLines.Count + 1, currencies.Count + 3));
            var moneyFormat = $"\"{report.CurrencySymbol} \"#,##0.00";

            var title = worksheet.Cell (1, 1);
            title.Value = "Corte de caja";
            title.Style.Font.SetFontSize (16);
            title.Style.Font.SetBold ();
            title.Style.Font.FontColor = otherCurrencies ? XLColor.Black : XLColor.FromHtml ("1565C0");
            title.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range (1, 1, 1, totalColumns).Merge ();

            var business = worksheet.Cell (2, 1);
            business.Value = report.BusinessName;
            business.Style.Font.SetFontSize (11);
            business.Style.Font.FontColor = XLColor.Gray;
            worksheet.Range (2, 1, 2, totalColumns).Merge ();

            var generated = worksheet.Cell (3, 1);
            generated.Value = $"Generado el: {Dates.DateAndTimeWithSeconds (generationDate)}";
            generated.Style.Font.SetFontSize (9);
            generated.Style.Font.FontColor = XLColor.Gray;
            generated.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range (3, 1, 3, totalColumns).Merge ();

            var span = worksheet.Cell (4, 1);
            // The time span line comes from PdfExportService.BuildCashSessionSubtitle, the same
            // builder the PDF service exposes, so both exports carry the same text.
            span.Value = PdfExportService.BuildCashSessionSubtitle (report);
            span.Style.Font.SetFontSize (9);
            span.Style.Font.FontColor = XLColor.Gray;
            span.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range (4, 1, 4, totalColumns).Merge ();

            // Running row counter shared by the local functions and every section. Each section
            // writes from here and leaves it at, or just before, its next free row.
            var row = 6;

            // Writes a section line through WriteSectionHeader, which moves row past it, then
            // recolours that title black when other currencies are present. titleRow keeps the row
            // from before the move.
            void SectionTitle (string title)
            {
                var titleRow = row;
                row = WriteSectionHeader (worksheet, row, title, totalColumns);
                if (otherCurrencies)
                {
                    worksheet.Cell (titleRow, 1).Style.Font.FontColor = XLColor.Black;
                }
            }

            // Writes one label-and-amount line. The label is merged over columns 1 and 2, the
            // amount goes in column 3 with the money format, and row moves down one. emphasize
            // bolds both cells.
            void AmountRow (string label, decimal amount, bool emphasize = false)
            {
                var labelCell = worksheet.Cell (row, 1);
                labelCell.Value = label;
                labelCell.Style.Font.SetBold (emphasize);
                labelCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                worksheet.Range (row, 1, row, 2).Merge ();

                var amountCell = worksheet.Cell (row, 3);
                amountCell.Value = amount;
                amountCell.Style.Font.SetBold (emphasize);
                amountCell.Style.NumberFormat.Format = moneyFormat;
                amountCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                amountCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                row++;
            }

            // Ventas por método de pago, con una columna más por cada moneda extranjera.
            SectionTitle ("Ventas por método de pago");
            // The headers are method, sales count and total, then one column per foreign code.
            // With two codes the table has five columns.
            var paymentHeaders = new[] { "Método de pago", "Ventas", "Total" }.Concat (currencies).ToArray ();
            for (var col = 1; col <= paymentHeaders.Length; col++)
            {
                var cell = worksheet.Cell (row, col);
                cell.Value = paymentHeaders[col - 1];
                cell.Style.Font.SetBold ();
                cell.Style.Font.FontColor = otherCurrencies ? XLColor.Black : XLColor.White;
                cell.Style.Fill.BackgroundColor = otherCurrencies ? XLColor.FromHtml ("D9D9D9") : XLColor.FromHtml ("1565C0");
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            row++;

            // Each payment group fills method, count and total in the local currency. A foreign
            // group also writes its foreign total under its own code's column.
            foreach (var part in report.SalesByPaymentMethod)
            {
                var methodCell = worksheet.Cell (row, 1);
                methodCell.Value = part.PaymentMethod;
                methodCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                var countCell = worksheet.Cell (row, 2);
                countCell.Value = part.SalesCount;
                countCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                countCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                var totalCell = worksheet.Cell (row, 3);
                totalCell.Value = part.Total;
                totalCell.Style.NumberFormat.Format = moneyFormat;
                totalCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                totalCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                if (part.CurrencyCode is { } currencyCode)
                {
                    // The column is 4 plus the code's index in the sorted list, so the second code
                    // goes to column 5. The cell format shows the code before the amount.
                    var foreignCell = worksheet.Cell (row, 4 + currencies.IndexOf (currencyCode));
                    foreignCell.Value = part.ForeignTotal;
                    foreignCell.Style.NumberFormat.Format = $"\"{currencyCode} \"#,##0.00";
                }
                row++;
            }

            // The total row follows the last group directly and row stays on it, so each optional
            // line below starts with row++.
            var soldLabelCell = worksheet.Cell (row, 1);
            soldLabelCell.Value = "Total vendido";
            soldLabelCell.Style.Font.SetBold ();
            soldLabelCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            var soldCountCell = worksheet.Cell (row, 2);
            soldCountCell.Value = report.SalesCount;
            soldCountCell.Style.Font.SetBold ();
            soldCountCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            soldCountCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            var soldTotalCell = worksheet.Cell (row, 3);
            soldTotalCell.Value = report.TotalSales;
            soldTotalCell.Style.Font.SetBold ();
            soldTotalCell.Style.NumberFormat.Format = moneyFormat;
            soldTotalCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            soldTotalCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            // Discounts appear only when positive, with a label saying they are already taken out
            // of the total sold. The merged label wraps, and the row height is set to 30 so the
            // wrapped text fits.
            if (report.Discounts > 0m)
            {
                row++;
                var discountLabel = worksheet.Cell (row, 1);
                discountLabel.Value = "Descuentos dados (ya restados del total vendido)";
                discountLabel.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                worksheet.Range (row, 1, row, 2).Merge ();
                discountLabel.Style.Alignment.WrapText = true;
                discountLabel.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                worksheet.Row (row).Height = 30;

                var discountAmount = worksheet.Cell (row, 3);
                discountAmount.Value = report.Discounts;
                discountAmount.Style.NumberFormat.Format = moneyFormat;
                discountAmount.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                discountAmount.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                discountAmount.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }

            // Cash rounding appears whenever it is non-zero, whatever its sign, with the same
            // wrapped layout as discounts.
            if (report.CashRounding != 0m)
            {
                row++;
                var roundingLabel = worksheet.Cell (row, 1);
                roundingLabel.Value = "Redondeo del efectivo";
                roundingLabel.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                worksheet.Range (row, 1, row, 2).Merge ();
                roundingLabel.Style.Alignment.WrapText = true;
                roundingLabel.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                worksheet.Row (row).Height = 30;

                var roundingAmount = worksheet.Cell (row, 3);
                roundingAmount.Value = report.CashRounding;
                roundingAmount.Style.NumberFormat.Format = moneyFormat;
                roundingAmount.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                roundingAmount.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                roundingAmount.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }

            // Shift refunds appear only when positive.
            if (report.RefundsTotal > 0m)
            {
                row++;
                var refundsLabel = worksheet.Cell (row, 1);
                refundsLabel.Value = "Devoluciones del turno";
                refundsLabel.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                worksheet.Range (row, 1, row, 2).Merge ();

                var refundsAmount = worksheet.Cell (row, 3);
                refundsAmount.Value = report.RefundsTotal;
                refundsAmount.Style.NumberFormat.Format = moneyFormat;
                refundsAmount.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                refundsAmount.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            }

            // row still points at the last line written, so adding 2 leaves one empty row before
            // the next section.
            row += 2;

            // The per-user table appears only when the report has user lines, and it always uses
            // the grey header style.
            if (report.SalesByUser.Count > 0)
            {
                SectionTitle ("Ventas por usuario");
                var headers = new[] { "Usuario", "Ventas", "Total" };
                for (var col = 1; col <= headers.Length; col++)
                {
                    var cell = worksheet.Cell (row, col);
                    cell.Value = headers[col - 1];
                    cell.Style.Font.SetBold ();
                    cell.Style.Font.FontColor = XLColor.Black;
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml ("D9D9D9");
                    cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }
                row++;

                foreach (var user in report.SalesByUser)
                {
                    var nameCell = worksheet.Cell (row, 1);
                    nameCell.Value = user.UserName;
                    nameCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    var countCell = worksheet.Cell (row, 2);
                    countCell.Value = user.SalesCount;
                    countCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    countCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    var totalCell = worksheet.Cell (row, 3);
                    totalCell.Value = user.Total;
                    totalCell.Style.NumberFormat.Format = moneyFormat;
                    totalCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    totalCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    row++;
                }
                // After the loop, row is already on the next free line; one more leaves a blank
                // row before the cash count.
                row++;
            }

            SectionTitle ("Arqueo de efectivo");
            // There are two layouts. With per-currency lines, the count is a grid with one column
            // per currency from column 2; without them, it is a list of single-currency amounts.
            if (report.CurrencyLines.Count > 0)
            {
                // Cada moneda en su propia columna.
            worksheet.Cell (row, 1).Value = "";
                // Currency names head columns 2, 3 and onward in CurrencyLines order, and column 1
                // stays empty for the row labels.
                for (int i = 0; i < report.CurrencyLines.Count; i++)
                {
                    worksheet.Cell (row, i + 2).Value = report.CurrencyLines[i].Currency;
                    worksheet.Cell (row, i + 2).Style.Font.SetBold ();
                }
                row++;

                // Breakdown rows are listed only when ShowsExpected is true. Then each distinct
                // label across all currencies gets one row, in the order it first appears.
                foreach (var label in report.ShowsExpected
                    ? report.CurrencyLines.SelectMany (c => c.Breakdown.Select (r => r.Label)).Distinct().ToList()
                    : [])
                {
                    worksheet.Cell (row, 1).Value = label;
                    for (var i = 0; i < report.CurrencyLines.Count; i++)
                    {
                        var section = report.CurrencyLines[i];
                        var cell = worksheet.Cell (row, i + 2);
                        // A currency that lacks that label shows 0 in its column.
                        cell.Value = section.Breakdown.FirstOrDefault (r => r.Label == label)?.Amount ?? 0;
                        cell.Style.NumberFormat.Format = $"\"{section.Currency} \"#,##0.00";
                    }
                    row++;
                }

                worksheet.Cell (row, 1).Value = "Efectivo contado";
                for (int i = 0; i < report.CurrencyLines.Count; i++)
                {
                    var section = report.CurrencyLines[i];
                    var cell = worksheet.Cell (row, i + 2);
                    // A missing counted amount shows a dash instead of a number, and the currency
                    // format is still set on the cell.
                    if (section.CountedAmount is { } counted)
                    {
                        cell.Value = counted;
                    }
                    else
                    {
                        cell.Value = "—";
                    }
                    cell.Style.NumberFormat.Format = $"\"{section.Currency} \"#,##0.00";
                }
                row++;

                if (report.ShowsExpected)
                {
                    worksheet.Cell (row, 1).Value = "Diferencia";
                    for (int i = 0; i < report.CurrencyLines.Count; i++)
                    {
                        var cell = worksheet.Cell (row, i + 2);
                            // Each currency's difference is written as the text
                            // DifferenceText.Write returns for the current culture. The text
                            // wraps, and the row is set to 34 high to fit it.
                            cell.Value = report.CurrencyLines[i].DifferenceText.Write (CultureInfo.CurrentCulture);
                            cell.Style.Alignment.WrapText = true;
                    }
                    worksheet.Row (row).Height = 34;
                    row++;
                }
            }
            else
            {
                // Una moneda sola: cada monto en su propio renglón.
                AmountRow ("Monto inicial", report.OpeningAmount);
                // Cash coming in is written as positive amounts, and cash going out (refunds and
                // withdrawals, below) as negative ones, so the column reads as a signed list.
                AmountRow ("Ventas en efectivo", report.CashSales);
                // The label carries how many customer payments there were, next to their total.
                AmountRow ($"Abonos de clientes ({report.CustomerPaymentsCount})", report.CustomerPayments);
                AmountRow ("Ingresos de efectivo", report.CashIn);
                // A refund line is added only when cash refunds are positive.
                if (report.CashRefunds > 0)
                {
                    // Las devoluciones en efectivo restan, con signo.
                    AmountRow ("Devoluciones en efectivo", -report.CashRefunds);
                }
                // The withdrawals line is always listed and negated, even when it is zero.
                AmountRow ("Retiros de efectivo", -report.CashOut);
                if (report.ShowsExpected)
                {
                    // The expected cash row, like the difference row, is shown only when
                    // ShowsExpected is true.
                    AmountRow ("Efectivo esperado", report.ExpectedAmount, emphasize: true);
                }
                if (report.CountedAmount is { } counted)
                {
                    AmountRow ("Efectivo contado", counted, emphasize: true);
                    if (report.ShowsExpected)
                    {
                        // The difference label comes from PdfExportService.DescribeDifference, and
                        // a null difference is written as 0.
                        AmountRow (PdfExportService.DescribeDifference (report.DifferenceAmount), report.DifferenceAmount.GetValueOrDefault (), emphasize: true);
                    }
                }
                else
                {
                    // With no counted amount the label row is written by hand, because column 3
                    // holds text and AmountRow only takes a decimal.
                    var countedCell = worksheet.Cell (row, 1);
                    countedCell.Value = "Efectivo contado";
                    countedCell.Style.Font.SetBold ();
                    countedCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range (row, 1, row, 2).Merge ();

                    var openCell = worksheet.Cell (row, 3);
                    openCell.Value = "Caja abierta, sin conteo";
                    openCell.Style.Font.SetBold ();
                    openCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    openCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    row++;
                }
            }

            // Leaves two empty rows before the operations section.
            row += 2;

            SectionTitle ("Operaciones del turno");
            var scope = worksheet.Cell (row, 1);
            // A grey note under the section title says whether the list holds only cash-moving
            // operations or all of them.
            scope.Value = report.OperationsAreCashOnly
                ? "Solo las operaciones que movieron efectivo."
                : "Todas las operaciones del turno, hayan movido efectivo o no.";
            scope.Style.Font.SetFontSize (9);
            scope.Style.Font.FontColor = XLColor.Gray;
            worksheet.Range (row, 1, row, totalColumns).Merge ();
            row++;

            // An empty list writes one grey merged line instead of a header row.
            if (report.Operations.Count == 0)
            {
                var empty = worksheet.Cell (row, 1);
                empty.Value = "Sin operaciones registradas en este turno.";
                empty.Style.Font.FontColor = XLColor.Gray;
                worksheet.Range (row, 1, row, totalColumns).Merge ();
                row++;
            }
            else
            {
                // Drops Usuario when users are hidden. usesUsersColumn then shifts Tipo, Método,
                // Monto and Detalle one column right only when users are shown, so Monto is column
                // 5 with users and column 4 without.
                var headers = new[] { "Hora", "Usuario", "Tipo", "Método", "Monto", "Detalle" }.Where (header => report.ShowsUsers || header != "Usuario").ToArray ();
                var usesUsersColumn = report.ShowsUsers ? 1 : 0;
                for (var col = 1; col <= headers.Length; col++)
                {
                    var cell = worksheet.Cell (row, col);
                    cell.Value = headers[col - 1];
                    cell.Style.Font.SetBold ();
                    cell.Style.Font.FontColor = XLColor.Black;
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml ("D9D9D9");
                    cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }
                row++;

                foreach (var operation in report.Operations)
                {
                    var timeCell = worksheet.Cell (row, 1);
                    timeCell.Value = operation.OccurredAtLocal;
                    timeCell.Style.NumberFormat.Format = Dates.ExcelFormat (false);
                    timeCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    if (report.ShowsUsers)
                    {
                        // Quién registró la operación y, debajo, quién la autorizó.
                        var userCell = worksheet.Cell (row, 2);
                        // With authorisation text the cell holds two lines, the user and then the
                        // authoriser, and wraps. With empty text it holds just the user name.
                        userCell.Value = operation.AuthorizedText.Length > 0
                            ? $"{operation.UserName}\n{operation.AuthorizedText}"
                            : operation.UserName;
                        userCell.Style.Alignment.WrapText = true;
                        userCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    }

                    var kindCell = worksheet.Cell (row, 2 + usesUsersColumn);
                    kindCell.Value = operation.KindLabel;
                    kindCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    var methodCell = worksheet.Cell (row, 3 + usesUsersColumn);
                    methodCell.Value = operation.MethodLabel;
                    methodCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    var amountCell = worksheet.Cell (row, 4 + usesUsersColumn);
                    // A null amount shows a dash. Amounts are written with their sign as given,
                    // formatted with the operation's own currency code when it has one and the
                    // report's symbol otherwise.
                    if (operation.SignedAmount is { } exportAmount)
                    {
                        amountCell.Value = exportAmount;
                    }
                    else
                    {
                        amountCell.Value = "—";
                    }
                    amountCell.Style.NumberFormat.Format = operation.CurrencyCode is not null
                        ? $"\"{operation.CurrencyCode} \"#,##0.00"
                        : moneyFormat;
                    amountCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    amountCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                    var detailCell = worksheet.Cell (row, 5 + usesUsersColumn);
                    detailCell.Value = operation.Detail;
                    detailCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    row++;
                }
            }

            // The opening and closing notes each add a grey merged line only when they have text,
            // one row after what came before.
            if (!string.IsNullOrWhiteSpace(report.OpeningNote))
            {
                row++;
                var note = worksheet.Cell (row, 1);
                note.Value = $"Nota de apertura: {report.OpeningNote}";
                note.Style.Font.SetFontSize (9);
                note.Style.Font.FontColor = XLColor.Gray;
                worksheet.Range (row, 1, row, totalColumns).Merge ();
            }

            if (!string.IsNullOrWhiteSpace(report.ClosingNote))
            {
                row++;
                var note = worksheet.Cell (row, 1);
                note.Value = $"Nota de cierre: {report.ClosingNote}";
                note.Style.Font.SetFontSize (9);
                note.Style.Font.FontColor = XLColor.Gray;
                worksheet.Range (row, 1, row, totalColumns).Merge ();
            }

            // The footer goes two rows below the last row reached and is merged over the full
            // width.
            var footer = worksheet.Cell (row + 2, 1);
            footer.Value = "Generado automáticamente por WeldeRia";
            footer.Style.Font.SetFontSize (9);
            footer.Style.Font.FontColor = XLColor.Gray;
            footer.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Range (row + 2, 1, row + 2, totalColumns).Merge ();

            // Every column up to totalColumns is fitted, so the extra currency columns are
            // measured too.
            for (var column = 1; column <= totalColumns; column++)
            {
                worksheet.Column (column).AdjustToContents ();
            }

            workbook.SaveAs (filePath);
        }

        /// <summary>
        /// El reporte de ventas: el resumen, la tabla de filas por periodo y los productos, categorías,
        /// métodos de pago y -si se muestran- usuarios, cada uno en su propia hoja. Los resúmenes se
        /// arman con <see cref="Domain.Reports.SalesReportText"/>.
        /// </summary>
        public void ExportSalesReportToExcel(SalesReportExportData data, string filePath)
        {
            // Sheets are added in this order: Resumen, the period rows, Productos, Categorías,
            // Métodos de pago and, only when users are shown, Usuarios.
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Resumen");
            var moneyFormat = $"\"{data.Currency} \"#,##0.00";

            // WriteReportHeading returns 5, the header row, and the summary table has two columns:
            // concept and amount.
            var headings = WriteReportHeading (sheet, data, 2);
            WriteReportHeaders (sheet, headings, "Concepto", "Monto");
            var row = headings + 1;

            // Each figure from SalesReportText.SummaryRows has a label and either a number with a
            // kind or plain text.
            foreach (var figure in Domain.Reports.SalesReportText.SummaryRows (data.Report.Totals, data.ShowsProfit, data.Currency))
            {
                sheet.Cell (row, 1).Value = figure.Label;
                var cell = sheet.Cell (row, 2);
                if (figure.Number is { } number)
                {
                    // Percent figures come in as whole percentages and are divided by 100, because
                    // Excel's "0.0 %" format multiplies back: 12.5 becomes 0.125 and shows as 12.5
                    // %. Counts get no decimals, and every other number is formatted as money.
                    cell.Value = figure.Kind == Domain.Reports.ReportFigureKind.Percent ? number / 100m : number;
                    cell.Style.NumberFormat.Format = figure.Kind switch
                    {
                        Domain.Reports.ReportFigureKind.Count => "#,##0",
                        Domain.Reports.ReportFigureKind.Percent => "0.0 %",
                        _ => moneyFormat,
                    };
                }
                else
                {
                    // A figure without a number writes its text instead, still right aligned.
                    cell.Value = figure.Text;
                }
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                // Total figures are bolded across both cells, and every row gets full thin
                // borders.
                sheet.Range (row, 1, row, 2).Style.Font.Bold = figure.IsTotal;
                sheet.Range (row, 1, row, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                sheet.Range (row, 1, row, 2).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                row++;
            }
            // row is one past the last figure, so the footer lands one blank row lower and widths
            // are measured from the header row down.
            FinishReportSheet (sheet, row, 2);

            WriteRowsSheet (workbook, data);
            WriteItemsSheet (workbook, "Productos", "Producto", data.Report.Products, data);
            WriteItemsSheet (workbook, "Categorías", "Categoría", data.Report.Categories, data);

            var methods = workbook.Worksheets.Add ("Métodos de pago");
            // The methods sheet has three columns: method, sale count and amount.
            row = WriteReportHeading (methods, data, 3);
            WriteReportHeaders (methods, row, "Método de pago", "N.º de ventas", "Monto");
            row++;
            foreach (var method in data.Report.Methods)
            {
                methods.Cell (row, 1).Value = method.Method;
                WriteNumber (methods.Cell (row, 2), method.SalesCount, "#,##0");
                WriteNumber (methods.Cell (row, 3), method.Amount, moneyFormat);
                BorderRow (methods, row, 3);
                row++;
            }
            FinishReportSheet (methods, row, 3);

            if (data.ShowsUsers)
            {
                var users = workbook.Worksheets.Add ("Usuarios");
                row = WriteReportHeading (users, data, 4);
                WriteReportHeaders (users, row, "Usuario", "N.º de ventas", "Ventas netas", "Venta promedio");
                row++;
                // Pairs each figure in Report.Users with the entry at the same position in
                // data.Users, which supplies the display name. Zip stops at the shorter list, so
                // both need the same order and length for every user to appear.
                foreach (var (figure, view) in data.Report.Users.Zip (data.Users))
                {
                    users.Cell (row, 1).Value = view.User;
                    WriteNumber (users.Cell (row, 2), figure.SalesCount, "#,##0");
                    WriteNumber (users.Cell (row, 3), figure.NetSales, moneyFormat);
                    // A user without an average shows a dash rather than 0.
                    if (figure.AverageSale is { } average)
                    {
                        WriteNumber (users.Cell (row, 4), average, moneyFormat);
                    }
                    else
                    {
                        users.Cell (row, 4).Value = "—";
                    }
                    BorderRow (users, row, 4);
                    row++;
                }
                FinishReportSheet (users, row, 4);
            }

            workbook.SaveAs (filePath);
        }

        /// <summary>
        /// Una fila por periodo con movimiento. "Redondeo del efectivo" se agrega solo cuando algún
        /// periodo lo tiene.
        /// </summary>
        private static void WriteRowsSheet (XLWorkbook workbook, SalesReportExportData data)
        {
            // The sheet name depends on the granularity and comes from SalesReportText.RowsTitle.
            var sheet = workbook.Worksheets.Add (Domain.Reports.SalesReportText.RowsTitle (data.Granularity));
            // A non-zero rounding in any bucket adds the column to every row, counting buckets
            // that are later skipped for having no movement.
            var rounded = data.Report.Buckets.Any (bucket => bucket.CashRounding != 0m);
            var headers = new List<string>
            {
                Domain.Reports.SalesReportText.RowHeader (data.Granularity),
                "N.º de ventas",
                "Ventas brutas",
                "Descuentos",
            };
            if (rounded)
            {
                headers.Add ("Redondeo del efectivo");
            }
            headers.AddRange (["Devoluciones", "Ventas netas", "Venta promedio"]);
            if (data.ShowsProfit)
            {
                headers.AddRange (["Ganancia", "Margen"]);
            }
            var columns = headers.ToArray ();

            // Shifts every column after Descuentos by one when rounding is shown. With rounding
            // and profit, Devoluciones is column 6, Ventas netas 7, Venta promedio 8, Ganancia 9
            // and Margen 10.
            var roundingOffset = rounded ? 1 : 0;
            var moneyFormat = $"\"{data.Currency} \"#,##0.00";
        // The heading is merged across all columns and returns header row 5.
        var row = WriteReportHeading (sheet, data, columns.Length);
        WriteReportHeaders (sheet, row, columns);
        row++;

        // Only buckets with movement get a row.
        foreach (var bucket in data.Report.Buckets.Where (bucket => bucket.HasMovement))
        {
                // El día va como fecha de verdad y el año como número, para poder filtrar y ordenar.
                var period = sheet.Cell (row, 1);
                // Granularities other than day and year get a text label from
                // SalesReportText.BucketLabel, formatted with Dates.
                switch (data.Granularity)
                {
                    case Domain.Reports.ReportGranularity.Day:
                        period.Value = bucket.Start;
                        period.Style.NumberFormat.Format = Dates.ExcelDateFormat;
                        period.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        break;
                    case Domain.Reports.ReportGranularity.Year:
                        period.Value = bucket.Start.Year;
                        period.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        break;
                    default:
                        period.Value = Domain.Reports.SalesReportText.BucketLabel (bucket.Start, data.Granularity, Dates);
                        break;
                }
                WriteNumber (sheet.Cell (row, 2), bucket.SalesCount, "#,##0");
                WriteNumber (sheet.Cell (row, 3), bucket.GrossSales, moneyFormat);
                // Discounts and returns are written negated, so they show as subtractions next to
                // the gross figure.
                WriteNumber (sheet.Cell (row, 4), -bucket.Discounts, moneyFormat);
                if (rounded)
                {
                    WriteNumber (sheet.Cell (row, 5), bucket.CashRounding, moneyFormat);
                }
                WriteNumber (sheet.Cell (row, 5 + roundingOffset), -bucket.Returns, moneyFormat);
                WriteNumber (sheet.Cell (row, 6 + roundingOffset), bucket.NetSales, moneyFormat);
                // A missing average shows a dash through WriteOptional.
                WriteOptional (sheet.Cell (row, 7 + roundingOffset), bucket.AverageSale, moneyFormat);
                if (data.ShowsProfit)
                {
                    WriteNumber (sheet.Cell (row, 8 + roundingOffset), bucket.Profit, moneyFormat);
                    // Margin is divided by 100 for the percent format. A null margin stays null
                    // and shows a dash.
                    WriteOptional (sheet.Cell (row, 9 + roundingOffset), bucket.Margin / 100m, "0.0 %");
                }
                BorderRow (sheet, row, columns.Length);
                row++;
            }
            FinishReportSheet (sheet, row, columns.Length);
        }

        /// <summary>
        /// Builds one sheet per item list, used for both products and categories. It has three
        /// columns, or six with cost, profit and margin when ShowsProfit is set.
        /// </summary>
        private static void WriteItemsSheet (
            XLWorkbook workbook,
            string sheetName,
            string nameHeader,
            IReadOnlyList<Domain.Reports.ReportItemRow> items,
            SalesReportExportData data)
        {
            var sheet = workbook.Worksheets.Add (sheetName);
            var columns = data.ShowsProfit ? 6 : 3;
            var moneyFormat = $"\"{data.Currency} \"#,##0.00";

            var row = WriteReportHeading (sheet, data, columns);
            WriteReportHeaders (
                sheet,
                row,
                data.ShowsProfit
                    ? [nameHeader, "Cantidad", "Ventas netas", "Costo", "Ganancia", "Margen"]
                    : [nameHeader, "Cantidad", "Ventas netas"]);
            row++;

            foreach (var item in items)
            {
                sheet.Cell (row, 1).Value = item.Name;
                // Quantities show up to three decimals, so a bulk quantity such as 2.5 keeps its
                // fraction.
                WriteNumber (sheet.Cell (row, 2), item.Quantity, "#,##0.###");
                WriteNumber (sheet.Cell (row, 3), item.NetSales, moneyFormat);
                if (data.ShowsProfit)
                {
                    WriteOptional (sheet.Cell (row, 4), item.Cost, moneyFormat);
                    WriteOptional (sheet.Cell (row, 5), item.Profit, moneyFormat);
                    // Margin is scaled for the percent format only when present; a null margin
                    // stays null and becomes a dash.
                    WriteOptional (sheet.Cell (row, 6), item.Margin is { } margin ? margin / 100m : null, "0.0 %");
                }
                BorderRow (sheet, row, columns);
                row++;
            }
            FinishReportSheet (sheet, row, columns);
        }

        /// <summary>Título, periodo y fecha de generación; regresa la fila de los encabezados.</summary>
        private static int WriteReportHeading (IXLWorksheet worksheet, SalesReportExportData data, int columns)
        {
            // Rows 1 to 3 hold the title, period and generation time, each merged over the sheet's
            // column count, and row 4 stays empty.
            var title = worksheet.Cell (1, 1);
            title.Value = "Reporte de ventas";
            title.Style.Font.SetFontSize (16);
            title.Style.Font.SetBold ();
            worksheet.Range (1, 1, 1, columns).Merge ();

            var period = worksheet.Cell (2, 1);
            period.Value = data.Period;
            worksheet.Range (2, 1, 2, columns).Merge ();

            var generated = worksheet.Cell (3, 1);
            generated.Value = $"Generado el: {Dates.DateAndTimeWithSeconds (data.GeneratedAt)}";
            generated.Style.Font.SetFontSize (9);
            generated.Style.Font.FontColor = XLColor.Gray;
            worksheet.Range (3, 1, 3, columns).Merge ();

            // Always returns ReportSheetFirstRow (5), whatever the column count.
            return ReportSheetFirstRow;
        }

        /// <summary>
        /// Headers are written from column 1 in the order given, all on the single row passed in.
        /// </summary>
        private static void WriteReportHeaders (IXLWorksheet worksheet, int row, params string[] headers)
        {
            for (var column = 1; column <= headers.Length; column++)
            {
                var cell = worksheet.Cell (row, column);
                cell.Value = headers[column - 1];
                cell.Style.Font.SetBold ();
                cell.Style.Fill.BackgroundColor = ReportHeaderFill;
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                // The first column is left aligned over names or periods, and every other column
                // is right aligned over numbers.
                cell.Style.Alignment.Horizontal = column == 1
                    ? XLAlignmentHorizontalValues.Left
                    : XLAlignmentHorizontalValues.Right;
            }
        }

        /// <summary>Un número como número de verdad, con su formato y alineado a la derecha.</summary>
        private static void WriteNumber (IXLCell cell, decimal value, string format)
        {
            // The decimal goes in as a number, so Excel can sum and sort it.
            cell.Value = value;
            cell.Style.NumberFormat.Format = format;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        }

        /// <summary>
        /// Lo mismo que <see cref="WriteNumber"/>, pero con "—" cuando el dato no existe: una celda con
        /// cero bajo "Costo" o "Margen" de un producto sin costo registrado diría otra cosa.
        /// </summary>
        private static void WriteOptional (IXLCell cell, decimal? value, string format)
        {
            if (value is { } number)
            {
                WriteNumber (cell, number, format);
                return;
            }

            // Writes a dash instead of 0, right aligned like the numbers around it, with no number
            // format set.
            cell.Value = "—";
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        }

        /// <summary>
        /// Puts outer and inner thin borders across columns 1 to columns of a single row.
        /// </summary>
        private static void BorderRow (IXLWorksheet worksheet, int row, int columns)
        {
            var range = worksheet.Range (row, 1, row, columns);
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        }

        /// <summary>
        /// row is the first free row after the data, so the footer on row + 1 sits one blank row
        /// below it.
        /// </summary>
        private static void FinishReportSheet (IXLWorksheet worksheet, int row, int columns)
        {
            var footer = worksheet.Cell (row + 1, 1);
            footer.Value = "Generado automáticamente por WeldeRia";
            footer.Style.Font.SetFontSize (9);
            footer.Style.Font.FontColor = XLColor.Gray;
            worksheet.Range (row + 1, 1, row + 1, columns).Merge ();

            for (var column = 1; column <= columns; column++)
            {
                // Widths are measured from the header row to row. That leaves out the merged rows
                // 1 to 3 and the footer, so long titles do not widen the columns.
                worksheet.Column (column).AdjustToContents (ReportSheetFirstRow, row);
            }
        }

        /// <summary>Una línea de sección; regresa la fila donde iría su tabla.</summary>
        private static int WriteSectionHeader (IXLWorksheet worksheet, int row, string title, int columnCount)
        {
            // Section titles are blue, bold and 12 point, merged across the given width.
            var cell = worksheet.Cell (row, 1);
            cell.Value = title;
            cell.Style.Font.SetBold ();
            cell.Style.Font.SetFontSize (12);
            cell.Style.Font.FontColor = XLColor.FromHtml ("1565C0");
            worksheet.Range (row, 1, row, columnCount).Merge ();
            // The section's table starts on the row right below the title.
            return row + 1;
        }
    }
}
