/*
 * Date layout choices with fixed numbers, DayMonthYear being the zero default.
 */
namespace WeldeRia.Domain.Text;

public enum DateStyle
{
    DayMonthYear = 0,
    DayMonthYearDashes = 1,
    MonthDayYear = 2,
    YearMonthDay = 3,
}
