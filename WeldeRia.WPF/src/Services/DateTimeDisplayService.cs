/*
 * Keeps the chosen date display preference and turns it into a cloned culture. That culture gets
 * the preference's separator, short date pattern, a month-day pattern and a Monday week start.
 */
using System.Globalization;
using WeldeRia.Domain.Text;

namespace WeldeRia.WPF.Services;

public static class DateTimeDisplayService
{
    public static DateTimeDisplay Current { get; private set; } = DateTimeDisplay.Default;

    // Installs the preference as the current culture and the default culture of new threads.
    public static void Apply(DateTimeDisplay display)
    {
        Current = display;
        var culture = BuildCulture(CultureInfo.CurrentCulture, display);
        CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
    }

    public static CultureInfo BuildCulture(CultureInfo source, DateTimeDisplay display)
    {
        // Cloning gives a writable copy, because the source culture may be read-only and the
        // shared instance should not change.
        var culture = (CultureInfo)source.Clone();
        var fmt = culture.DateTimeFormat;
        fmt.DateSeparator = display.Separator;
        fmt.ShortDatePattern = display.DatePattern;
        fmt.MonthDayPattern = display.MonthFirst ? "MMMM d" : "d 'de' MMMM";
        fmt.FirstDayOfWeek = DayOfWeek.Monday;
        return culture;
    }
}
