/*
 * Reports whether to collapse when width falls below the given minimum or height below 650.
 */
namespace WeldeRia.WPF.Views;

internal static class InsightCardsLayout
{
    public const double RequiredHeight = 650;

    public static bool ShouldCollapse(double width, double height, double requiredWidth)
    {
        return width < requiredWidth || height < RequiredHeight;
    }
}
