/*
 * Time layout choices (24-hour, 12-hour, 12-hour capitals) numbered from zero.
 */
namespace WeldeRia.Domain.Text;

public enum TimeStyle
{
    Hours24 = 0,
    Hours12 = 1,
    Hours12Capitals = 2,
}
