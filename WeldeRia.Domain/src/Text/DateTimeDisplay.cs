using System.Globalization;

namespace WeldeRia.Domain.Text;

/// <summary>
/// Dates and times laid out the way the user asks to read dates and times.
/// </summary>
public sealed record DateTimeDisplay(DateStyle DateStyle, TimeStyle TimeStyle)
{
    /// <summary>
    /// Day/month/year with a 24-hour clock, used when the user has chosen nothing.
    /// </summary>
    public static DateTimeDisplay Default { get; } = new(DateStyle.DayMonthYear, TimeStyle.Hours24);

    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <returns>The separator the styles table uses for this date order.</returns>
    public string Separator =>
        DateStyle is DateStyle.DayMonthYear or DateStyle.MonthDayYear ? "/" : "-";

    /// <returns>True when the day-and-month order puts the month first in <see cref="DayMonth"/>.</returns>
    public bool MonthFirst => DateStyle is DateStyle.MonthDayYear or DateStyle.YearMonthDay;

    /// <returns>The .NET date pattern for this order, written with slashes.</returns>
    public string DatePattern =>
        DateStyle switch
        {
            DateStyle.MonthDayYear => "MM/dd/yyyy",
            DateStyle.YearMonthDay => "yyyy/MM/dd",
            _ => "dd/MM/yyyy"
        };

    /// <returns>The date laid out in this order, such as 01/08/2026.</returns>
    public string Date(DateTime value) =>
        Write(value, DatePattern);

    /// <returns>The time, such as 14:30 or 2:30 p. m.</returns>
    public string Time(DateTime value) =>
        Clock(value, withSeconds: false);

    /// <returns>The time down to the second, the same widths as <see cref="Time"/>.</returns>
    public string TimeWithSeconds(DateTime value) =>
        Clock(value, withSeconds: true);

    /// <returns>The day and month, such as 01/08, in the order the user set.</returns>
    public string DayMonth(DateTime value) =>
        Write(value, MonthFirst ? "MM/dd" : "dd/MM");

    /// <returns>The date and time together, such as 01/08/2026 14:30.</returns>
    public string DateAndTime(DateTime value) =>
        Date(value) + " " + Time(value);

    /// <returns>The date and time down to the second, the same widths as <see cref="DateAndTime"/>.</returns>
    public string DateAndTimeWithSeconds(DateTime value) =>
        Date(value) + " " + TimeWithSeconds(value);

    /// <returns>The day and time together, such as 01/08 14:30.</returns>
    public string DayAndTime(DateTime value) =>
        DayMonth(value) + " " + Time(value);

    /// <returns>A stamp safe in a file name, such as 01-08-2026_14-30-00.</returns>
    public string FileStamp(DateTime value) =>
        FileDate(value) + "_" + value.ToString("HH-mm-ss", Invariant);

    /// <returns>A stamp safe in a file name, with the minute, such as 01-08-2026_14-30.</returns>
    public string FileStampToMinute(DateTime value) =>
        FileDate(value) + "_" + value.ToString("HH-mm", Invariant);

    /// <returns>The date safe in a file name, such as 01-08-2026.</returns>
    public string FileDate(DateTime value) =>
        value.ToString(DatePattern.Replace('/', '-'), Invariant);

    /// <summary>
    /// The Excel number format a date and time cell is written in.
    /// </summary>
    public string ExcelFormat(bool withSeconds)
    {
        // In an Excel number format "hh" is the hour with a leading zero but does not switch to a
        // 12-hour clock; only AM/PM does.
        var time = TimeStyle == TimeStyle.Hours24
            ? (withSeconds ? "hh:mm:ss" : "hh:mm")
            : (withSeconds ? "h:mm:ss AM/PM" : "h:mm AM/PM");

        return ExcelDateFormat + " " + time;
    }

    /// <returns>The date order as an Excel number format, such as dd/mm/yyyy.</returns>
    public string ExcelDateFormat =>
        DateStyle switch
        {
            DateStyle.DayMonthYearDashes => "dd-mm-yyyy",
            DateStyle.MonthDayYear => "mm/dd/yyyy",
            DateStyle.YearMonthDay => "yyyy-mm-dd",
            _ => "dd/mm/yyyy"
        };

    /// <returns>The date order in words, for a settings screen.</returns>
    public static string Describe(DateStyle style) =>
        style switch
        {
            DateStyle.DayMonthYearDashes => "día-mes-año",
            DateStyle.MonthDayYear => "mes/día/año",
            DateStyle.YearMonthDay => "año-mes-día",
            _ => "día/mes/año"
        };

    /// <returns>The time order in words, for a settings screen.</returns>
    public static string Describe(TimeStyle style) =>
        style == TimeStyle.Hours24 ? "24 horas" : "12 horas";

    /// <summary>
    /// The patterns are written with '/' and swapped for this style's separator, so YearMonthDay
    /// shows as 2026-08-01.
    /// </summary>
    string Write(DateTime value, string pattern) =>
        value.ToString(pattern.Replace("/", Separator), Invariant);

    string Clock(DateTime value, bool withSeconds)
    {
        if (TimeStyle == TimeStyle.Hours24)
        {
            // The invariant culture keeps ':' as the separator whatever the machine's culture.
            return value.ToString(withSeconds ? "HH:mm:ss" : "HH:mm", Invariant);
        }

        // Hour 0 to 11 is morning, so midnight reads 12:00 a. m. and noon 12:00 p. m.
        var morning = value.Hour < 12;
        var marker = TimeStyle == TimeStyle.Hours12Capitals
            ? morning ? "AM" : "PM"
            : morning ? "a. m." : "p. m.";

        // The marker is added by hand rather than through "tt", which gives nothing under the
        // invariant culture and cannot give the Spanish "a. m.".
        return value.ToString(withSeconds ? "h:mm:ss" : "h:mm", Invariant) + " " + marker;
    }
}
