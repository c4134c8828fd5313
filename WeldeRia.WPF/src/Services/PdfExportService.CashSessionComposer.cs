/*
 * Fills QuestPDF tables for a cash-session report: the currency count, sales by payment method,
 * sales by user, the cash summary and the list of operations. One composer holds a single report,
 * the default currency symbol and the header colours, and each Compose…Table method fills a
 * TableDescriptor that the caller passes in. Cells that have no explicit position flow left to
 * right into the defined columns. Each method's column definition, header and per-row cells must
 * therefore produce the same count. The report's ShowsExpected and ShowsUsers flags decide which
 * rows and columns appear, so the definitions, headers and rows all read the same flags.
 */
using System.Globalization;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

using WeldeRia.Domain.Currencies;

namespace WeldeRia.WPF.Services;

public partial class PdfExportService
{
    /// <summary>
    /// Composes the tables of the cash-session report from one report and its header colours.
    /// </summary>
    private sealed partial class CashSessionReportComposer
    {
        /// <summary>
        /// Supplies every row and amount that the tables show, as well as the ShowsExpected and
        /// ShowsUsers flags that shape them.
        /// </summary>
        private readonly CashSessionReportExportData report;
        /// <summary>
        /// Passed to ReportMoney for base-currency amounts; an operation that has its own
        /// CurrencyCode uses that code instead.
        /// </summary>
        private readonly string currencySymbol;
        /// <summary>
        /// Colour strings that the header cell styles use for background and text.
        /// </summary>
        private readonly string headerBackground;
        private readonly string headerForeground;

        /// <summary>
        /// Stores the arguments as given, without checking them.
        /// </summary>
        internal CashSessionReportComposer(CashSessionReportExportData report, string currencySymbol, string headerBackground, string headerForeground)
        {
            this.report = report;
            this.currencySymbol = currencySymbol;
            this.headerBackground = headerBackground;
            this.headerForeground = headerForeground;
        }

        /// <summary>Method, count and total, the method widest.</summary>
        private static void DefinePaymentMethodColumns(TableColumnsDefinitionDescriptor columns)
        {
            // Relative widths 3:1:2 split a 600-point table into 300 points for the method, 100
            // for the count and 200 for the total.
            columns.RelativeColumn(3);
            columns.RelativeColumn(1);
            columns.RelativeColumn(2);
        }

        /// <summary>User, count and total, as the payment-method table.</summary>
        private static void DefineUserColumns(TableColumnsDefinitionDescriptor columns) =>
            DefinePaymentMethodColumns(columns);

        /// <summary>Who did the operation and, on a second line, who approved it, as the spreadsheet writes it.</summary>
        private static string ActorText(CashSessionReportOperation operation) =>
            operation.AuthorizedText.Length > 0
                ? $"{operation.UserName}\n{operation.AuthorizedText}"
                : operation.UserName;

        /// <summary>
        /// The cash count with one column per currency: the expected breakdown (when shown), the
        /// count and the difference, the rows the same for every chunk of currencies.
        /// </summary>
        internal void ComposeCurrencyCountTable(TableDescriptor table, CashCurrencyReport[] chunk)
        {
            // The label column gets weight 3 and each currency gets weight 2, so with two
            // currencies the label column takes 3/7 of the width.
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(3);
                foreach (var _ in chunk)
                {
                    columns.RelativeColumn(2);
                }
            });
            table.Header(header =>
            {
                // An empty header cell sits above the label column, so each currency heading lines
                // up with its own column.
                header.Cell().Element(HeaderCellStyle).Text(string.Empty);
                foreach (var section in chunk)
                {
                    header.Cell().Element(HeaderCellStyle).AlignRight().Text(section.Currency).FontColor(headerForeground).SemiBold();
                }
            });

            var culture = CultureInfo.CurrentCulture;
            // Labels are gathered from every currency line in the report, not just this chunk, and
            // Distinct keeps the first-seen order, so every chunk shows the same rows in the same
            // order; when expected amounts are hidden, there are no breakdown rows.
            var labels = report.ShowsExpected
                ? report.CurrencyLines.SelectMany(line => line.Breakdown.Select(row => row.Label)).Distinct().ToList()
                : [];
            foreach (var label in labels)
            {
                table.Cell().Element(SummaryCell).Text(label);
                foreach (var section in chunk)
                {
                    // A currency in the chunk that lacks this label shows 0 instead of an empty
                    // cell, which keeps the row's cell count equal to the column count.
                    var amount = section.Breakdown.FirstOrDefault(row => row.Label == label)?.Amount ?? 0;
                    // N2 in the current culture gives two decimals with grouping, for example
                    // 1234.5 as "1,234.50" under en-US.
                    table.Cell().Element(MoneyCellStyle).Text($"{section.Currency} {amount.ToString("N2", culture)}");
                }
            }

            // The counted row is always written, and its text comes from each section's
            // CountedText.
            table.Cell().Element(SummaryCell).Text("Efectivo contado").SemiBold();
            foreach (var section in chunk)
            {
                table.Cell().Element(MoneyCellStyle).Text(section.CountedText.Write(culture)).SemiBold();
            }

            // The difference row appears only together with the expected breakdown.
            if (report.ShowsExpected)
            {
                table.Cell().Element(SummaryCell).Text("Diferencia").SemiBold();
                foreach (var section in chunk)
                {
                    table.Cell().Element(MoneyCellStyle).Text(section.DifferenceText.Write(culture)).SemiBold();
                }
            }
        }

        internal void ComposePaymentMethodTable(TableDescriptor table)
        {
            table.ColumnsDefinition(DefinePaymentMethodColumns);
            table.Header(ComposePaymentMethodHeader);

            // With no sales, a placeholder row of three cells stands in for the method lines; the
            // loop below then adds nothing.
            if (report.SalesByPaymentMethod.Count == 0)
            {
                table.Cell().Element(MethodsCell).Text("Sin ventas en este turno");
                table.Cell().Element(MethodsCell).Text("0");
                table.Cell().Element(MethodsCell).Text(ReportMoney(currencySymbol, 0));
            }

            foreach (var paymentLine in report.SalesByPaymentMethod)
            {
                table.Cell().Element(MethodsCell).Text(paymentLine.PaymentMethod);
                table.Cell().Element(MethodsCell).Text(paymentLine.SalesCount.ToString());
                // A line in a foreign currency shows its base-currency total followed by the
                // foreign amount in parentheses.
                table.Cell().Element(MethodsCell).Text(paymentLine.CurrencyCode is null
                    ? ReportMoney(currencySymbol, paymentLine.Total)
                    : ReportMoney(currencySymbol, paymentLine.Total) + " (" + ForeignMoney.ForeignText(paymentLine.CurrencyCode, paymentLine.ForeignTotal, CultureInfo.CurrentCulture) + ")");
            }

            // The total row uses the report's own SalesCount and TotalSales, not sums of the lines
            // above.
            table.Cell().Element(MethodsCell).Text("Total vendido").SemiBold();
            table.Cell().Element(MethodsCell).Text(report.SalesCount.ToString()).SemiBold();
            table.Cell().Element(MethodsCell).Text(ReportMoney(currencySymbol, report.TotalSales)).SemiBold();

            if (report.Discounts > 0)
            {
                // ColumnSpan(2) joins the method and count cells, so the row still fills the three
                // columns with one label and one amount.
                table.Cell().ColumnSpan(2).Element(MethodsCell).Text("Descuentos dados (ya restados del total vendido)");
                table.Cell().Element(MethodsCell).Text(ReportMoney(currencySymbol, report.Discounts));
            }

            // Rounding is shown when it is nonzero in either direction, while discounts and
            // refunds are shown only when positive.
            if (report.CashRounding != 0)
            {
                table.Cell().ColumnSpan(2).Element(MethodsCell).Text("Redondeo del efectivo");
                table.Cell().Element(MethodsCell).Text(ReportMoney(currencySymbol, report.CashRounding));
            }

            if (report.RefundsTotal > 0)
            {
                table.Cell().ColumnSpan(2).Element(MethodsCell).Text("Devoluciones del turno");
                table.Cell().Element(MethodsCell).Text(ReportMoney(currencySymbol, report.RefundsTotal));
            }
        }

        internal void ComposePaymentMethodHeader(TableCellDescriptor header)
        {
            // The three headings match the three columns from DefinePaymentMethodColumns.
            foreach (var column in new[] { "Método de pago", "Ventas", "Total" })
            {
                header.Cell().Element(HeaderCellStyle).Text(column).FontColor(headerForeground).SemiBold();
            }
        }

        /// <summary>
        /// Shared by the currency-count and payment-method headers.
        /// </summary>
        internal IContainer HeaderCellStyle(IContainer container) =>
            container.Border(1).BorderColor(Colors.Grey.Lighten1).Background(headerBackground).Padding(5);

        internal void ComposeUserTable(TableDescriptor table)
        {
            table.ColumnsDefinition(DefineUserColumns);
            table.Header(ComposeUserHeader);

            // Unlike the payment-method table, this table has no placeholder and no total row, so
            // an empty SalesByUser leaves only the header.
            foreach (var userLine in report.SalesByUser)
            {
                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5).Text(userLine.UserName);
                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5).Text(userLine.SalesCount.ToString());
                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5).Text(ReportMoney(currencySymbol, userLine.Total));
            }
        }

        internal void ComposeUserHeader(TableCellDescriptor header)
        {
            foreach (var column in new[] { "Usuario", "Ventas", "Total" })
            {
                // The styling is written inline, and it matches HeaderCellStyle.
                header.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Background(headerBackground).Padding(5).Text(column).FontColor(headerForeground).SemiBold();
            }
        }

        internal void ComposeCashSummaryTable(TableDescriptor table)
        {
            table.ColumnsDefinition(columns =>
            {
                // Label and amount columns at 4:2, so the label takes two thirds of the width.
                columns.RelativeColumn(4);
                columns.RelativeColumn(2);
            });

            // Rows follow the flow of cash through the session; refunds and withdrawals are
            // negated so that they print as deductions.
            AddSummaryRow(table, "Monto inicial", report.OpeningAmount);
            AddSummaryRow(table, "Ventas en efectivo", report.CashSales);
            AddSummaryRow(table, $"Abonos de clientes ({report.CustomerPaymentsCount})", report.CustomerPayments);
            AddSummaryRow(table, "Ingresos de efectivo", report.CashIn);
            if (report.CashRefunds > 0)
            {
                AddSummaryRow(table, "Devoluciones en efectivo", -report.CashRefunds);
            }

            AddSummaryRow(table, "Retiros de efectivo", -report.CashOut);

            // The expected row and the difference row both depend on ShowsExpected; the difference
            // also needs a count.
            if (report.ShowsExpected)
            {
                AddSummaryRow(table, "Efectivo esperado", report.ExpectedAmount, emphasize: true);
            }

            if (report.CountedAmount.HasValue)
            {
                AddSummaryRow(table, "Efectivo contado", report.CountedAmount.Value, emphasize: true);
                if (report.ShowsExpected)
                {
                    // When DifferenceAmount is null, GetValueOrDefault prints 0, and
                    // DescribeDifference still receives the nullable value for the label.
                    AddSummaryRow(table, PdfExportService.DescribeDifference(report.DifferenceAmount), report.DifferenceAmount.GetValueOrDefault(), emphasize: true);
                }
            }
            else
            {
                // With no count, two text cells fill the row in place of an amount, so the table
                // stays two columns wide.
                table.Cell().Element(SummaryCell).Text("Efectivo contado").SemiBold();
                table.Cell().Element(SummaryCell).Text("Caja abierta, sin conteo").SemiBold();
            }
        }

        /// <summary>
        /// Writes one label cell and one money cell; emphasis is applied afterwards to both text
        /// descriptors, so the two cells are styled together.
        /// </summary>
        private void AddSummaryRow(TableDescriptor table, string label, decimal amount, bool emphasize = false)
        {
            var labelCell = table.Cell().Element(SummaryCell).Text(label);
            var valueCell = table.Cell().Element(MoneyCellStyle).Text(ReportMoney(currencySymbol, amount));
            if (emphasize)
            {
                labelCell.SemiBold();
                valueCell.SemiBold();
            }
        }

        internal void ComposeOperationsTable(TableDescriptor table)
        {
            table.ColumnsDefinition(DefineOperationColumns);
            table.Header(ComposeOperationsHeader);

            foreach (var operation in report.Operations)
            {
                // The actor text is built for every operation, even when the user column is hidden
                // and the text goes unused.
                var actorCell = ActorText(operation);

                table.Cell().Element(MovementsCell).Text(PdfExportService.Dates.DayAndTime(operation.OccurredAtLocal));
                // The user cell is skipped under the same condition as its column and header, so
                // the cells stay aligned.
                if (report.ShowsUsers)
                {
                    table.Cell().Element(MovementsCell).Text(actorCell);
                }
                table.Cell().Element(MovementsCell).Text(operation.KindLabel);
                table.Cell().Element(MovementsCell).Text(operation.MethodLabel);
                // A null SignedAmount shows a dash. Otherwise the sign is printed ahead of the
                // formatted absolute value, so -25 with "$" becomes "-" followed by
                // ReportMoney("$", 25).
                table.Cell().Element(MoneyCellStyle).Text(operation.SignedAmount is { } amount ? (amount < 0 ? "-" : "") + ReportMoney(operation.CurrencyCode ?? currencySymbol, System.Math.Abs(amount)) : "—");
                table.Cell().Element(MovementsCell).Text(operation.Detail);
            }
        }

        internal void DefineOperationColumns(TableColumnsDefinitionDescriptor columns)
        {
            // This gives six columns when users are shown and five when they are not, which must
            // match ComposeOperationsHeader and the cells in ComposeOperationsTable.
            columns.RelativeColumn(1.5f);
            if (report.ShowsUsers)
            {
                columns.RelativeColumn(1.9f);
            }
            columns.RelativeColumn(1.2f);
            columns.RelativeColumn(1.9f);
            columns.RelativeColumn(2.5f);
            columns.RelativeColumn(2);
        }

        internal void ComposeOperationsHeader(TableCellDescriptor header)
        {
            // The loop skips "Usuario" when users are hidden; the amount heading is then added
            // with its own money style, and "Detalle" comes last, matching the order of the row
            // cells.
            foreach (var column in new[] { "Hora", "Usuario", "Tipo", "Método" })
            {
                if (column != "Usuario" || report.ShowsUsers)
                {
                    header.Cell().Element(OperationHeaderStyle).Text(column).FontColor(headerForeground).SemiBold();
                }
            }

            header.Cell().Element(MoneyHeaderCellStyle).Text("Monto").FontColor(headerForeground).SemiBold();
            header.Cell().Element(OperationHeaderStyle).Text("Detalle").FontColor(headerForeground).SemiBold();
        }

        /// <summary>
        /// Same border, background and padding as HeaderCellStyle, applied to the operations
        /// headings.
        /// </summary>
        internal IContainer OperationHeaderStyle(IContainer container) =>
            container.Border(1).BorderColor(Colors.Grey.Lighten1).Background(headerBackground).Padding(5);
    }
}
