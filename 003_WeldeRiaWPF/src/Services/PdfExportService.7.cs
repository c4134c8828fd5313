using System.Globalization;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

using WeldeRia.Domain.Currencies;

namespace WeldeRia.WPF.Services;

public partial class PdfExportService
{
    private sealed partial class pp
    {
        internal void ComposePaymentMethodTable(TableDescriptor table)
        {
            table.ColumnsDefinition(PdfExportService.pa.des.dgx);
            table.Header(ComposePaymentMethodHeader);

            // With no sales, one placeholder row of three cells is still written so the table
            // never shows a bare header. The totals rows below are written either way.
            if (report.SalesByPaymentMethod.Count == 0)
            {
                table.Cell().Element(aer).Text("Sin ventas en este turno");
                table.Cell().Element(aer).Text("0");
                table.Cell().Element(aer).Text(dke(0));
            }

            foreach (var paymentLine in report.SalesByPaymentMethod)
            {
                table.Cell().Element(aer).Text(paymentLine.PaymentMethod);
                table.Cell().Element(aer).Text(paymentLine.SalesCount.ToString());
                // Foreign-currency lines show the converted total first, with the foreign-currency
                // amount added in parentheses after it.
                table.Cell().Element(aer).Text(paymentLine.CurrencyCode is null
                    ? dke(paymentLine.Total)
                    : dke(paymentLine.Total) + " (" + ForeignMoney.ForeignText(paymentLine.CurrencyCode, paymentLine.ForeignTotal, CultureInfo.CurrentCulture) + ")");
            }

            table.Cell().Element(aer).Text("Total vendido").SemiBold();
            table.Cell().Element(aer).Text(report.SalesCount.ToString()).SemiBold();
            table.Cell().Element(aer).Text(dke(report.TotalSales)).SemiBold();

            if (report.Discounts > 0)
            {
                // A label spanning two columns plus one amount cell fills exactly the three
                // columns defined above. This keeps later rows aligned.
                table.Cell().ColumnSpan(2).Element(aer).Text("Descuentos dados (ya restados del total vendido)");
                table.Cell().Element(aer).Text(dke(report.Discounts));
            }

            // Rounding can be negative, so any non-zero value gets a row, not only positive ones.
            if (report.CashRounding != 0)
            {
                table.Cell().ColumnSpan(2).Element(aer).Text("Redondeo del efectivo");
                table.Cell().Element(aer).Text(dke(report.CashRounding));
            }

            if (report.RefundsTotal > 0)
            {
                table.Cell().ColumnSpan(2).Element(aer).Text("Devoluciones del turno");
                table.Cell().Element(aer).Text(dke(report.RefundsTotal));
            }
        }

        internal void ComposePaymentMethodHeader(TableCellDescriptor header)
        {
            foreach (var column in new[] { "Método de pago", "Ventas", "Total" })
            {
                header.Cell().Element(HeaderCellStyle).Text(column).FontColor(headerForeground).SemiBold();
            }
        }

        internal IContainer HeaderCellStyle(IContainer container) =>
            container.Border(1).BorderColor(Colors.Grey.Lighten1).Background(headerBackground).Padding(5);

        internal void ComposeUserTable(TableDescriptor table)
        {
            table.ColumnsDefinition(PdfExportService.pa.des.dgy);
            table.Header(ComposeUserHeader);

            foreach (var userLine in report.SalesByUser)
            {
                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5).Text(userLine.UserName);
                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5).Text(userLine.SalesCount.ToString());
                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5).Text(dke(userLine.Total));
            }
        }

        internal void ComposeUserHeader(TableCellDescriptor header)
        {
            foreach (var column in new[] { "Usuario", "Ventas", "Total" })
            {
                header.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Background(headerBackground).Padding(5).Text(column).FontColor(headerForeground).SemiBold();
            }
        }

        internal void ComposeCashSummaryTable(TableDescriptor table)
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(4);
                columns.RelativeColumn(2);
            });

            AddSummaryRow(table, "Monto inicial", report.OpeningAmount);
            AddSummaryRow(table, "Ventas en efectivo", report.CashSales);
            AddSummaryRow(table, $"Abonos de clientes ({report.CustomerPaymentsCount})", report.CustomerPayments);
            AddSummaryRow(table, "Ingresos de efectivo", report.CashIn);
            if (report.CashRefunds > 0)
            {
                // Refunds and withdrawals are passed negated so they print as subtractions from
                // the drawer balance.
                AddSummaryRow(table, "Devoluciones en efectivo", -report.CashRefunds);
            }

            AddSummaryRow(table, "Retiros de efectivo", -report.CashOut);

            if (report.ShowsExpected)
            {
                AddSummaryRow(table, "Efectivo esperado", report.ExpectedAmount, emphasize: true);
            }

            if (report.CountedAmount.HasValue)
            {
                AddSummaryRow(table, "Efectivo contado", report.CountedAmount.Value, emphasize: true);
                if (report.ShowsExpected)
                {
                    // When the difference is null, the row shows 0 instead of failing on an empty
                    // nullable.
                    AddSummaryRow(table, PdfExportService.DescribeDifference(report.DifferenceAmount), report.DifferenceAmount.GetValueOrDefault(), emphasize: true);
                }
            }
            else
            {
                // With no count, these two cells still fill the whole two-column row, and no
                // difference row is shown.
                table.Cell().Element(aes).Text("Efectivo contado").SemiBold();
                table.Cell().Element(aes).Text("Caja abierta, sin conteo").SemiBold();
            }
        }

        /// <summary>
        /// Emphasized rows bold both the label and the amount, so the two cells stay styled alike.
        /// </summary>
        private void AddSummaryRow(TableDescriptor table, string label, decimal amount, bool emphasize = false)
        {
            var labelCell = table.Cell().Element(aes).Text(label);
            var valueCell = table.Cell().Element(MoneyCellStyle).Text(dke(amount));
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
                var actorCell = new pu { operation = operation };

                table.Cell().Element(aet).Text(PdfExportService.Dates.DayAndTime(operation.OccurredAtLocal));
                // The user cell must be added under the same ShowsUsers condition used in
                // DefineOperationColumns and ComposeOperationsHeader. Otherwise each row's cells
                // shift into the wrong columns.
                if (report.ShowsUsers)
                {
                    table.Cell().Element(aet).Text(actorCell.dlc);
                }
                table.Cell().Element(aet).Text(operation.KindLabel);
                table.Cell().Element(aet).Text(operation.MethodLabel);
                // The sign is written separately and the absolute value is formatted, so -5 prints
                // as "-" followed by the formatted 5. A null amount prints a dash. A missing
                // currency code falls back to the report's currency symbol.
                table.Cell().Element(MoneyCellStyle).Text(operation.SignedAmount is { } amount ? (amount < 0 ? "-" : "") + ReportMoney(operation.CurrencyCode ?? currencySymbol, System.Math.Abs(amount)) : "—");
                table.Cell().Element(aet).Text(operation.Detail);
            }
        }

        /// <summary>
        /// Columns in order are time, optional user, kind, method, amount and detail. The count
        /// here must match the header cells and each row's cells.
        /// </summary>
        internal void DefineOperationColumns(TableColumnsDefinitionDescriptor columns)
        {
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
            // "Usuario" is skipped when users are hidden, which keeps the header in step with the
            // optional column. "Monto" and "Detalle" are added after the loop because "Monto" uses
            // the money header style.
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

        internal IContainer OperationHeaderStyle(IContainer container) =>
            container.Border(1).BorderColor(Colors.Grey.Lighten1).Background(headerBackground).Padding(5);
    }

    private sealed partial class pq
    {
        public CashCurrencyReport[] chunk = null!;
        public pp parent = null!;
        public System.Action<TableColumnsDefinitionDescriptor> columnsAction = null!;
        public System.Action<TableCellDescriptor> headerAction = null!;
    }
}
