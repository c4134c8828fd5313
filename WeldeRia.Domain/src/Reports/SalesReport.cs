namespace WeldeRia.Domain.Reports;

/// <summary>
/// La lógica pura del <c>Reporte de Ventas</c>: del conjunto de datos de una ventana
/// (<see cref="SalesReportInput"/>) saca los totales, el detalle de artículos, las formas
/// de pago, usuarios y la evolución, y el neto de cada periodo.
/// </summary>
/// <remarks>
/// Quitamos de aquí toda consulta y todo acceso: este archivo solo recibe el recorte ya
/// hecho de esos datos y devuelve el resultado, así que se prueba con casos inventados y
/// nadie duplica la cuenta al añadir parámetros. El invariante es el que abre cada periodo:
/// <c>Ventas netas = ventas brutas − descuentos + redondeo a efectivo</c>, y cada fila y
/// cada periodo la cuentan igual — el total de las filas del detalle y la suma de los
/// periodos reconcilian con los totales de arriba.
/// </remarks>
public static class SalesReport
{
    /// <summary>
    /// El renglón del detalle para lo que quedó sin categoría.
    /// </summary>
    /// <remarks>
    /// Existe porque un producto puede no pertenecer a ninguna categoría, y el reporte tiene
    /// que cuadrar con totales: así que los contabiliza en un renglón propio en vez de dejar
    /// que desaparezcan o se inventen una categoría.
    /// </remarks>
    public const string NoCategory = "Sin categoría";

    /// <summary>
    /// Arma el reporte de la ventana.
    /// </summary>
    public static SalesReportResult Build(SalesReportInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Las ventas anuladas (una devolución que las completa) vendidas dentro de la ventana
        // quedan afuera del detalle, las formas de pago, los usuarios y la evolución.
        var annulledInside = input.Returns.Where(r => r.CompletesSale && input.Range.Contains(r.SoldAt))
            .Select(r => r.SaleId).ToHashSet();

        // ToDictionary throws on a duplicate ReturnId or SaleId. Every return line must also point
        // at a return in input.Returns, or the indexer below throws KeyNotFoundException.
        var returnsById = input.Returns.ToDictionary(r => r.ReturnId);
        var saleById = input.Sales.ToDictionary(s => s.SaleId);

        List<ReportLine> lines = [.. input.Lines.Where(l => !annulledInside.Contains(l.SaleId))];
        List<(ReportReturn Return, ReportReturnLine Line)> returnLines =
        [
            .. input.ReturnLines.Select(l => (Return: returnsById[l.ReturnId], Line: l))
              .Where(pair => !annulledInside.Contains(pair.Return.SaleId)),
        ];
        List<ReportSale> sales = [.. input.Sales.Where(s => !annulledInside.Contains(s.SaleId))];

        // Lo que cada devolución le regresó a la venta por redondeo a efectivo: lo reembolsado
        // y lo descontado de la deuda menos lo que suman sus renglones.
        var linesByReturn = input.ReturnLines.GroupBy(l => l.ReturnId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Amount));
        // A return can refund or forgive more or less than its lines add up to, and the difference
        // is cash rounding flowing back to the sale. For example, 10.00 refunded plus 0 debt
        // against lines summing to 9.98 gives 0.02 back. Zero differences are dropped so lookups
        // fall back to 0 through GetValueOrDefault.
        var roundingBack = input.Returns
            .Select(r => (ReturnId: r.ReturnId, Back: r.DebtAmount + r.RefundAmount - linesByReturn.GetValueOrDefault(r.ReturnId)))
            .Where(r => r.Back != 0m)
            .ToDictionary(r => r.ReturnId, r => r.Back);

        SalesReportTotals totals = Totals(input, sales, lines, returnLines, returnsById, roundingBack);

        IReadOnlyList<ReportItemRow> byItem = Items(lines, returnLines,
            l => l.ProductId is { } ? l.ProductName : "Producto varios",
            l => l.ProductId is { } ? l.ProductName : "Producto varios",
            l => l.ProductId?.ToString() ?? "",
            l => l.ProductId?.ToString() ?? "");

        IReadOnlyList<ReportItemRow> byCategory = Items(lines, returnLines,
            l => CategoryOf(l), l => CategoryOf(l), l => CategoryOf(l), l => CategoryOf(l));

        IReadOnlyList<ReportMethodRow> byMethod = Methods(input, annulledInside);
        IReadOnlyList<ReportUserRow> byUser = Users(sales, lines, returnLines, ReturnsOutside(input, annulledInside), roundingBack);
        IReadOnlyList<ReportBucket> buckets = Buckets(input, saleById, sales, lines, returnLines,
            ReturnsOutside(input, annulledInside), roundingBack);

        return new SalesReportResult(totals, byItem, byCategory, byMethod, byUser, buckets);
    }

    private static List<ReportReturn> ReturnsOutside(SalesReportInput input, HashSet<int> annulledInside) =>
        [.. input.Returns.Where(r => !annulledInside.Contains(r.SaleId))];

    /// <summary>
    /// Lo que esa devolución le regresó a la venta por redondeo a efectivo.
    /// </summary>
    private static decimal BackOf(ReportReturn ret, Dictionary<int, decimal> roundingBack) =>
        roundingBack.GetValueOrDefault(ret.ReturnId);

    /// <summary>Si un costo cuenta para calcular (algunos datos lo traen en cero).</summary>
    public static bool HasCost(decimal? unitCost) => unitCost is { } cost && cost > 0m;

    /// <summary>Lo que costó un renglón.</summary>
    public static decimal LineCost(decimal? unitCost, decimal quantity) =>
        decimal.Round((unitCost ?? 0m) * quantity, 2, MidpointRounding.AwayFromZero);

    /// <summary>El margen de un grupo: lo que sobra sobre lo vendido con costo, en porciento.</summary>
    public static decimal? MarginOf(decimal profit, decimal costedSales) =>
        costedSales <= 0m ? null : profit / costedSales * 100m;

    /// <summary>El cambio en porciento de un periodo contra el anterior.</summary>
    public static decimal? ChangeOf(decimal current, decimal previous) =>
        previous <= 0m ? null : (current - previous) / previous * 100m;

    private static SalesReportTotals Totals(SalesReportInput input, List<ReportSale> sales,
        List<ReportLine> lines, List<(ReportReturn Return, ReportReturnLine Line)> returnLines,
        Dictionary<int, ReportReturn> returnsById, Dictionary<int, decimal> roundingBack)
    {
        // The totals read input.Lines and input.ReturnLines, not the filtered lists. An annulled
        // sale's lines therefore still add to gross, and its return lines add to returns, so the
        // two cancel in net.
        decimal gross = input.Lines.Sum(l => l.LineTotal - l.CashRoundingShare + l.LineDiscount + l.SaleDiscountShare);
        decimal discounts = input.Lines.Sum(l => l.LineDiscount + l.SaleDiscountShare);
        // El redondeo a efectivo se calcula sobre las ventas y se le resta lo que las devoluciones
        // le regresaron, porque eso vuelve sobre la misma venta y la achica.
        decimal cashRounding = input.Lines.Sum(l => l.CashRoundingShare) - roundingBack.Values.Sum();
        decimal returns = input.ReturnLines.Sum(l => l.Amount);

        // Worked example: gross 110, discounts 10, rounding 0.02, returns 5 gives net 95.02. Each
        // bucket applies the same formula, so bucket sums reconcile with these totals.
        decimal net = gross - discounts + cashRounding - returns;

        // El margen solo sobre lo que trae costo: lo que vendió sin él no entra ni en el costo ni
        // en la base del margen, porque si entrara diría que el local vende a pérdida.
        decimal costedSales = lines.Where(l => HasCost(l.UnitCost)).Sum(l => l.LineTotal)
            - returnLines.Where(p => HasCost(p.Line.UnitCost)).Sum(p => p.Line.Amount);
        // Each line's cost is rounded to cents before summing, so the total cost equals the sum of
        // the row costs shown in the detail.
        decimal cost = lines.Where(l => HasCost(l.UnitCost)).Sum(l => LineCost(l.UnitCost, l.Quantity))
            - returnLines.Where(p => HasCost(p.Line.UnitCost)).Sum(p => LineCost(p.Line.UnitCost, p.Line.Quantity));
        decimal unknownCost = lines.Where(l => !HasCost(l.UnitCost)).Sum(l => l.LineTotal)
            - returnLines.Where(p => !HasCost(p.Line.UnitCost)).Sum(p => p.Line.Amount);
        decimal profit = costedSales - cost;

        // This list takes every completing return, including ones for sales sold outside the
        // range, and orders them by return time. The amount is the sum of the return's own lines,
        // so rounding given back is not included.
        IReadOnlyList<AnnulledSale> annulledSales = input.Returns.Where(r => r.CompletesSale)
            .OrderBy(r => r.ReturnedAt)
            .Select(r => new AnnulledSale(r.SaleNumber, r.SoldAt,
                input.ReturnLines.Where(l => l.ReturnId == r.ReturnId).Sum(l => l.Amount)))
            .ToList();

        int saleCount = sales.Count;
        return new SalesReportTotals(
            GrossSales: gross,
            Discounts: discounts,
            Returns: returns,
            NetSales: net,
            SalesCount: saleCount,
            AverageSale: saleCount > 0 ? net / saleCount : null,
            CostedSales: costedSales,
            Cost: cost,
            Profit: profit,
            Margin: MarginOf(profit, costedSales),
            UncostedSales: unknownCost,
            Annulled: annulledSales,
            CashRounding: cashRounding);
    }

    private static string CategoryOf(ReportLine line) =>
        line.ProductId is null ? "Producto varios" : line.CategoryName ?? NoCategory;

    private static string CategoryOf(ReportReturnLine line) =>
        line.ProductId is null ? "Producto varios" : line.CategoryName ?? NoCategory;

    /// <summary>
    /// Suma las ventas y las devoluciones por llave de agrupación. La llave se arma con el
    /// <c>ProductId</c> o con el texto — así dos productos del mismo nombre no se mezclan
    /// por accidente y los renglones sin producto forman un grupo solo.
    /// </summary>
    private static List<ReportItemRow> Items(List<ReportLine> lines,
        List<(ReportReturn Return, ReportReturnLine Line)> returnLines,
        Func<ReportLine, string> nameOfLine, Func<ReportReturnLine, string> nameOfReturn,
        Func<ReportLine, string> keyOfLine, Func<ReportReturnLine, string> keyOfReturn)
    {
        var rows = new Dictionary<string, ItemTally>(StringComparer.Ordinal);

        foreach (ReportLine line in lines)
        {
            // The key joins the display name and the id with a control character that ordinary
            // names do not contain. This keeps "A"+"12" apart from "A1"+"2", so two products
            // sharing a name stay separate while the name still drives the row label.
            ItemTally tally = TallyFor(rows, nameOfLine(line) + '\u0001' + keyOfLine(line), nameOfLine(line));
            tally.Quantity += line.Quantity;
            tally.NetSales += line.LineTotal;
            if (HasCost(line.UnitCost))
            {
                tally.HasCost = true;
                tally.CostedSales += line.LineTotal;
                tally.Cost += LineCost(line.UnitCost, line.Quantity);
            }
        }

        foreach ((ReportReturn _, ReportReturnLine line) in returnLines)
        {
            ItemTally tally = TallyFor(rows, nameOfReturn(line) + '\u0001' + keyOfReturn(line), nameOfReturn(line));
            tally.Quantity -= line.Quantity;
            tally.NetSales -= line.Amount;
            if (HasCost(line.UnitCost))
            {
                tally.HasCost = true;
                tally.CostedSales -= line.Amount;
                tally.Cost -= LineCost(line.UnitCost, line.Quantity);
            }
        }

        // A row drops out only when both quantity and net reach zero. A product fully sold and
        // returned in the window therefore disappears, while a price-only adjustment stays
        // visible.
        return [.. rows.Values
            .Where(t => t.Quantity != 0m || t.NetSales != 0m)
            .Select(t => new ReportItemRow(t.Name, t.Quantity, t.NetSales,
                t.HasCost ? t.Cost : null,
                t.HasCost ? t.CostedSales - t.Cost : null,
                t.HasCost ? MarginOf(t.CostedSales - t.Cost, t.CostedSales) : null))
            .OrderByDescending(r => r.NetSales)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    private static ItemTally TallyFor(Dictionary<string, ItemTally> rows, string key, string name)
    {
        if (!rows.TryGetValue(key, out ItemTally? tally))
        {
            tally = new ItemTally(name);
            rows[key] = tally;
        }

        return tally;
    }

    /// <summary>
    /// Las formas de pago. Sumamos los pagos de las ventas dentro y restamos lo que cada
    /// devolución regresó por su forma de reembolso y lo que descontó de lo fiado (a crédito).
    /// Las ventas cuentan una por forma de pago que aparece en ellas.
    /// </summary>
    private static List<ReportMethodRow> Methods(SalesReportInput input, HashSet<int> annulledInside)
    {
        var amounts = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var sales = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);

        foreach (ReportPayment payment in input.Payments.Where(p => !annulledInside.Contains(p.SaleId)))
        {
            amounts[payment.Method] = amounts.GetValueOrDefault(payment.Method) + payment.Amount;
            if (!sales.TryGetValue(payment.Method, out HashSet<int>? saleIds))
            {
                saleIds = [];
                sales[payment.Method] = saleIds;
            }

            saleIds.Add(payment.SaleId);
        }

        foreach (ReportReturn ret in input.Returns.Where(r => !annulledInside.Contains(r.SaleId)))
        {
            // A refund with no method only affects the debt part. Forgiven debt is always taken
            // off the "Crédito" method, even if the sale had no credit payment, which can create a
            // row with a sale count of 0.
            if (ret.RefundAmount != 0m && ret.RefundMethod is { } refundMethod)
                amounts[refundMethod] = amounts.GetValueOrDefault(refundMethod) - ret.RefundAmount;
            if (ret.DebtAmount != 0m)
                amounts["Crédito"] = amounts.GetValueOrDefault("Crédito") - ret.DebtAmount;
        }

        // Known methods come first in this fixed order. Any other method sorts after them, with
        // larger amounts first.
        string[] order = ["Efectivo", "Tarjeta", "Transferencia", "Crédito"];
        return [.. amounts
            .Select(pair => new ReportMethodRow(pair.Key,
                sales.GetValueOrDefault(pair.Key)?.Count ?? 0, pair.Value))
            .Where(row => row.SalesCount != 0 || row.Amount != 0m)
            .OrderBy(row => { int i = Array.IndexOf(order, row.Method); return i < 0 ? order.Length : i; })
            .ThenByDescending(row => row.Amount)];
    }

    /// <summary>
    /// Las ventas por usuario que hizo la venta. Las ventas anuladas dentro de la ventana
    /// quedan afuera junto con sus devoluciones.
    /// </summary>
    private static List<ReportUserRow> Users(List<ReportSale> sales, List<ReportLine> lines,
        List<(ReportReturn Return, ReportReturnLine Line)> returnLines, List<ReportReturn> returns,
        Dictionary<int, decimal> roundingBack)
    {
        Dictionary<int, int?> userOf = sales.ToDictionary(s => s.SaleId, s => s.UserId);
        var counts = new Dictionary<int, int>();
        var nets = new Dictionary<int, decimal>();

        foreach (ReportSale sale in sales)
        {
            // int.MinValue stands for "no user" because a nullable dictionary key is not allowed.
            // It is turned back into null when the row is built.
            int key = sale.UserId ?? int.MinValue;
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }

        foreach (ReportLine line in lines)
        {
            // A line whose sale is missing from userOf also falls into the no-user row.
            int key = userOf.GetValueOrDefault(line.SaleId) ?? int.MinValue;
            nets[key] = nets.GetValueOrDefault(key) + line.LineTotal;
        }

        foreach ((ReportReturn ret, ReportReturnLine line) in returnLines)
        {
            // Returns are attributed to the user who made the original sale, not to whoever
            // processed the return.
            int key = ret.SaleUserId ?? int.MinValue;
            nets[key] = nets.GetValueOrDefault(key) - line.Amount;
        }

        foreach (ReportReturn ret in returns)
        {
            int key = ret.SaleUserId ?? int.MinValue;
            nets[key] = nets.GetValueOrDefault(key) - BackOf(ret, roundingBack);
        }

        return [.. counts.Keys.Union(nets.Keys)
            .Select(key =>
            {
                int count = counts.GetValueOrDefault(key);
                decimal net = nets.GetValueOrDefault(key);
                return new ReportUserRow(key == int.MinValue ? null : key, count, net,
                    count > 0 ? net / count : null);
            })
            .Where(row => row.SalesCount != 0 || row.NetSales != 0m)
            .OrderByDescending(row => row.NetSales)];
    }

    /// <summary>
    /// La evolución: una mini-ventana por periodo con las mismas cuentas que los totales.
    /// Cada renglón se cuenta en el periodo de la venta, las devoluciones en el de su fecha,
    /// las ventas canceladas se excluyeron desde antes y el redondeo a efectivo de una venta
    /// se queda en el periodo donde se hizo.
    /// </summary>
    private static List<ReportBucket> Buckets(SalesReportInput input, Dictionary<int, ReportSale> salesById,
        List<ReportSale> sales, List<ReportLine> lines,
        List<(ReportReturn Return, ReportReturnLine Line)> returnLines, List<ReportReturn> returns,
        Dictionary<int, decimal> roundingBack)
    {
        List<DateTime> starts = BucketStarts(input.Range, input.Granularity);
        var tallies = starts.ToDictionary(start => start, _ => new BucketTally());

        BucketTally? TallyOf(DateTime moment) =>
            tallies.TryGetValue(BucketOf(moment, input.Granularity), out BucketTally? tally) ? tally : null;

        // Sales or returns whose moment maps to a start not produced by BucketStarts are skipped.
        // This happens, for example, with the Hour granularity on a multi-day range, where only
        // the first day's hours exist.
        foreach (ReportSale sale in sales)
            if (TallyOf(sale.SoldAt) is { } tally) tally.SalesCount++;

        foreach (ReportLine line in lines)
            if (TallyOf(salesById[line.SaleId].SoldAt) is { } tally)
            {
                decimal lineDiscount = line.LineDiscount + line.SaleDiscountShare;
                tally.GrossSales += line.LineTotal - line.CashRoundingShare + lineDiscount;
                tally.Discounts += lineDiscount;
                tally.CashRounding += line.CashRoundingShare;
                tally.NetSales += line.LineTotal;
                if (HasCost(line.UnitCost))
                {
                    tally.CostedSales += line.LineTotal;
                    tally.Cost += LineCost(line.UnitCost, line.Quantity);
                }
            }

        foreach ((ReportReturn ret, ReportReturnLine line) in returnLines)
            if (TallyOf(ret.ReturnedAt) is { } tally)
            {
                tally.Returns += line.Amount;
                tally.NetSales -= line.Amount;
                if (HasCost(line.UnitCost))
                {
                    tally.CostedSales -= line.Amount;
                    tally.Cost -= LineCost(line.UnitCost, line.Quantity);
                }
            }

        // El redondeo a efectivo que una devolución le regresó a su venta se resta, en el periodo
        // de la devolución, del redondeo y del neto.
        foreach (ReportReturn ret in returns)
        {
            decimal back = BackOf(ret, roundingBack);
            if (back == 0m) continue;
            if (TallyOf(ret.ReturnedAt) is { } tally)
            {
                // Rounding given back lands in the return's period, not the sale's, so a bucket's
                // rounding can go negative.
                tally.CashRounding -= back;
                tally.NetSales -= back;
            }
        }

        // Buckets are emitted in start order, including empty ones, so the evolution has no gaps.
        return [.. starts.Select(start =>
        {
            BucketTally t = tallies[start];
            decimal bucketProfit = t.CostedSales - t.Cost;
            return new ReportBucket(start, t.GrossSales, t.Discounts, t.Returns, t.NetSales, t.SalesCount,
                t.SalesCount > 0 ? t.NetSales / t.SalesCount : null,
                t.CostedSales, t.Cost, bucketProfit, MarginOf(bucketProfit, t.CostedSales), t.CashRounding);
        })];
    }

    /// <summary>
    /// Los inicios de los periodos que tocan el rango: las 24 horas del día de inicio, o los
    /// días, las semanas, los meses o los años desde el inicio hasta el último instante del rango.
    /// </summary>
    public static List<DateTime> BucketStarts(ReportRange range, ReportGranularity granularity)
    {
        ArgumentNullException.ThrowIfNull(range);

        var starts = new List<DateTime>();
        // End is treated as exclusive. For a range from Jan 1 to Feb 1 with Day, the last instant
        // is Jan 31 23:59:59.9999999, which gives 31 starts. An empty range still yields its
        // start's period.
        DateTime last = range.End.AddTicks(-1);
        if (last < range.Start) last = range.Start;

        switch (granularity)
        {
            case ReportGranularity.Hour:
                // Hour always produces the 24 hours of the start date, whatever the range's end.
                for (int hour = 0; hour < 24; hour++)
                    starts.Add(range.Start.Date.AddHours(hour));
                break;
            // An unknown granularity falls through the switch and returns an empty list. BucketOf
            // throws for the same value instead.
            case ReportGranularity.Day:
                for (DateTime day = range.Start.Date; day <= last.Date; day = day.AddDays(1))
                    starts.Add(day);
                break;
            case ReportGranularity.Week:
                // The first week may begin before range.Start. Comparing against last, not
                // last.Date, still includes the week holding the final instant.
                for (DateTime week = ReportPeriods.StartOfWeek(range.Start); week <= last; week = week.AddDays(7))
                    starts.Add(week);
                break;
            case ReportGranularity.Month:
                // The first month starts on day 1 even when the range begins mid-month, so the
                // whole month's data for that start is included.
                for (DateTime month = new DateTime(range.Start.Year, range.Start.Month, 1);
                     month <= last; month = month.AddMonths(1))
                    starts.Add(month);
                break;
            case ReportGranularity.Year:
                for (int year = range.Start.Year; year <= last.Year; year++)
                    starts.Add(new DateTime(year, 1, 1));
                break;
        }

        return starts;
    }

    /// <summary>
    /// El periodo (<see cref="BucketStarts"/>) al que le toca un instante: la hora, el día,
    /// el inicio de su semana, el día 1 de su mes o el 1 de enero de su año.
    /// </summary>
    public static DateTime BucketOf(DateTime moment, ReportGranularity granularity) =>
        granularity switch
        {
            ReportGranularity.Hour => moment.Date.AddHours(moment.Hour),
            ReportGranularity.Day => moment.Date,
            ReportGranularity.Week => ReportPeriods.StartOfWeek(moment),
            ReportGranularity.Month => new DateTime(moment.Year, moment.Month, 1),
            ReportGranularity.Year => new DateTime(moment.Year, 1, 1),
            _ => throw new ArgumentOutOfRangeException(nameof(granularity)),
        };

    private sealed class ItemTally(string name)
    {
        /// <summary>
        /// The name is taken from the first line seen for its key. Later lines with the same key do
        /// not rename the row.
        /// </summary>
        public string Name { get; } = name;
        public decimal Quantity { get; set; }
        public decimal NetSales { get; set; }
        public decimal CostedSales { get; set; }
        public decimal Cost { get; set; }
        public bool HasCost { get; set; }
    }

    private sealed class BucketTally
    {
        public decimal GrossSales { get; set; }
        public decimal Discounts { get; set; }
        public decimal CashRounding { get; set; }
        public decimal Returns { get; set; }
        public decimal NetSales { get; set; }
        public int SalesCount { get; set; }
        public decimal CostedSales { get; set; }
        public decimal Cost { get; set; }
    }
}
