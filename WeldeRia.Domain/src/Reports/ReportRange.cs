/*
 * Turns a report period kind and the current moment into a half-open date range, then derives from
 * that range the earlier range to compare against, the bucket sizes a chart can use, and Spanish
 * display text. RangeOf is the entry point. PreviousOf, GranularityOf, GroupingsOf and the
 * describe methods take the range it produced, with the same kind. Ongoing ranges end at the given
 * moment rather than at midnight, and the describe methods use IsOngoing to find the last day to
 * show.
 */
namespace WeldeRia.Domain.Reports;

public sealed record ReportRange(DateTime Start, DateTime End, bool IsOngoing)
{
    /// <summary>
    /// End is exclusive, so a range from one midnight to the next covers exactly one day.
    /// </summary>
    public bool Contains(DateTime moment) => moment >= Start && moment < End;
}

public static class ReportPeriods
{
    /// <summary>
    /// Upper bound on how many buckets an extra grouping in GroupingsOf may produce.
    /// </summary>
    public const int MostBars = 100;

    public static bool IsFree(ReportPeriodKind kind) => kind is ReportPeriodKind.Today or ReportPeriodKind.Yesterday;

    public static string Label(ReportPeriodKind kind) => kind switch
    {
        ReportPeriodKind.Today => "Hoy",
        ReportPeriodKind.Yesterday => "Ayer",
        ReportPeriodKind.ThisWeek => "Esta semana",
        ReportPeriodKind.ThisMonth => "Este mes",
        ReportPeriodKind.LastMonth => "Mes anterior",
        ReportPeriodKind.ThisYear => "Este año",
        ReportPeriodKind.Custom => "Personalizado",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// from and to are read only for Custom. Every other kind ignores them, and unknown kinds
    /// throw.
    /// </summary>
    public static ReportRange RangeOf(ReportPeriodKind kind, DateTime now, DateTime? from = null, DateTime? to = null)
    {
        var today = now.Date;
        switch (kind)
        {
            case ReportPeriodKind.Today:
                return new ReportRange(today, now, true);
            case ReportPeriodKind.Yesterday:
                return new ReportRange(today.AddDays(-1), today, false);
            case ReportPeriodKind.ThisWeek:
                // Weeks start on Monday, as computed by StartOfWeek.
                return new ReportRange(StartOfWeek(today), now, true);
            case ReportPeriodKind.ThisMonth:
                return new ReportRange(new DateTime(today.Year, today.Month, 1), now, true);
            case ReportPeriodKind.LastMonth:
                var thisMonth = new DateTime(today.Year, today.Month, 1);
                // Runs from the first of the previous month up to, but not including, the first of
                // the current month.
                return new ReportRange(thisMonth.AddMonths(-1), thisMonth, false);
            case ReportPeriodKind.ThisYear:
                return new ReportRange(new DateTime(today.Year, 1, 1), now, true);
            case ReportPeriodKind.Custom:
                // If from is missing, it becomes today. If to is missing, it becomes the start.
                // Times of day are dropped from both.
                var start = (from ?? today).Date;
                var end = (to ?? start).Date;
                // Reversed bounds are swapped rather than rejected.
                if (end < start)
                {
                    (start, end) = (end, start);
                }

                // A start in the future is pulled back to today, so the range never begins after
                // now.
                if (start > today)
                {
                    start = today;
                }

                // If the end is before today, the range is closed and End moves to the next
                // midnight so the last chosen day is included. If the end is today or later, the
                // range is cut at now and marked ongoing.
                return end < today
                    ? new ReportRange(start, end.AddDays(1), false)
                    : new ReportRange(start, now, true);
            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    public static ReportRange PreviousOf(ReportPeriodKind kind, ReportRange range)
    {
        ArgumentNullException.ThrowIfNull(range);
        // ThisMonth and ThisYear move both ends back, so the comparison stops at the same point in
        // the earlier period. LastMonth takes the whole month before Start. Custom shifts back by
        // its length in days, rounded up: a range of 2.4 days moves back 3.
        return kind switch
        {
            ReportPeriodKind.Today or ReportPeriodKind.Yesterday => Shift(range, 1),
            ReportPeriodKind.ThisWeek => Shift(range, 7),
            ReportPeriodKind.ThisMonth => new ReportRange(range.Start.AddMonths(-1), range.End.AddMonths(-1), true),
            ReportPeriodKind.LastMonth => new ReportRange(range.Start.AddMonths(-1), range.Start, false),
            ReportPeriodKind.ThisYear => new ReportRange(range.Start.AddYears(-1), range.End.AddYears(-1), true),
            ReportPeriodKind.Custom => Shift(range, (int)Math.Ceiling((range.End - range.Start).TotalDays)),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    public static ReportGranularity GranularityOf(ReportPeriodKind kind, ReportRange range)
    {
        ArgumentNullException.ThrowIfNull(range);
        // The fixed kinds map directly to a bucket size. Custom is chosen by its length.
        switch (kind)
        {
            case ReportPeriodKind.Today:
            case ReportPeriodKind.Yesterday:
                return ReportGranularity.Hour;
            case ReportPeriodKind.ThisWeek:
            case ReportPeriodKind.ThisMonth:
            case ReportPeriodKind.LastMonth:
                return ReportGranularity.Day;
            case ReportPeriodKind.ThisYear:
                return ReportGranularity.Month;
            default:
                // The length is rounded up to whole days. One closed day gives 1 and so Hour, up
                // to 31 gives Day, up to 366 gives Month, and anything longer gives Year.
                var days = (int)Math.Ceiling((range.End - range.Start).TotalDays);
                return days <= 1 ? ReportGranularity.Hour
                    : days <= 31 ? ReportGranularity.Day
                    : days <= 366 ? ReportGranularity.Month
                    : ReportGranularity.Year;
        }
    }

    public static IReadOnlyList<ReportGranularity> GroupingsOf(ReportPeriodKind kind, ReportRange range)
    {
        ArgumentNullException.ThrowIfNull(range);
        // The default from GranularityOf is always kept. Any other grouping is offered only if
        // SalesReport.BucketStarts gives it between 2 and MostBars buckets. Hour is offered in
        // addition only when the range lies within one calendar day. The result follows enum
        // order.
        var opening = GranularityOf(kind, range);
        // One tick before End is the last instant in the range. Without this step, a closed day
        // ending at the next midnight would count as spanning two dates.
        var lastMoment = range.End > range.Start ? range.End.AddTicks(-1) : range.Start;
        var singleDay = range.Start.Date == lastMoment.Date;
        return Enum.GetValues<ReportGranularity>()
            .Where(granularity => granularity == opening
                || (granularity != ReportGranularity.Hour || singleDay)
                    && SalesReport.BucketStarts(range, granularity).Count is var bars
                    && bars >= 2
                    && bars <= MostBars)
            .ToList();
    }

    public static string Describe(ReportPeriodKind kind, ReportRange previous, WeldeRia.Domain.Text.DateTimeDisplay display)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(display);
        // The cut-off time is appended only for an ongoing range.
        var until = previous.IsOngoing ? " hasta " + WeldeRia.Domain.Text.SpanishTime.WithArticle(display.Time(previous.End)) : "";
        // For Today, the previous range is yesterday, so it is named instead of dated.
        if (kind == ReportPeriodKind.Today)
        {
            return "Ayer" + until;
        }

        // For an ongoing range, End lies inside the last day. For a closed range, End is the
        // following midnight, so one day is stepped back.
        var last = previous.IsOngoing ? previous.End.Date : previous.End.AddDays(-1).Date;
        return previous.Start.Date == last
            ? display.Date(previous.Start) + until
            : $"Del {display.Date(previous.Start)} al {display.Date(last)}{until}";
    }

    public static string DescribeRange(ReportRange range, WeldeRia.Domain.Text.DateTimeDisplay display)
    {
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(display);
        // Uses the same last-day rule as Describe, but without the cut-off time.
        var last = range.IsOngoing ? range.End.Date : range.End.AddDays(-1).Date;
        return range.Start.Date == last
            ? display.Date(range.Start)
            : "Del " + display.Date(range.Start) + " al " + display.Date(last);
    }

    public static DateTime StartOfWeek(DateTime day)
    {
        // DayOfWeek counts Sunday as 0. Adding 6 modulo 7 gives days since Monday: Monday 0,
        // Sunday (0+6)%7 = 6.
        var index = ((int)day.DayOfWeek + 6) % 7;
        return day.Date.AddDays(-index);
    }

    /// <summary>
    /// Every period kind, in the order they are listed.
    /// </summary>
    public static IReadOnlyList<ReportPeriodKind> All { get; } =
    [
        ReportPeriodKind.Today,
        ReportPeriodKind.Yesterday,
        ReportPeriodKind.ThisWeek,
        ReportPeriodKind.ThisMonth,
        ReportPeriodKind.LastMonth,
        ReportPeriodKind.ThisYear,
        ReportPeriodKind.Custom,
    ];

    /// <summary>
    /// Both ends move back by the same number of days, keeping the length and IsOngoing.
    /// </summary>
    private static ReportRange Shift(ReportRange range, int days) =>
        new(range.Start.AddDays(-days), range.End.AddDays(-days), range.IsOngoing);
}

public sealed record ReportSale(int SaleId, DateTime SoldAt, int? UserId);
