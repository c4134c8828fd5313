// Stand-in for the MaterialDesign library (MaterialDesignColors): a colour and the colour of text on it.
using System.Windows.Media;

namespace MaterialDesignColors;

/// <summary>A colour and the foreground colour that reads on it.</summary>
public readonly struct ColorPair
{
    /// <summary>Pairs <paramref name="color"/> with <paramref name="foregroundColor"/>.</summary>
    public ColorPair(Color color, Color foregroundColor)
    {
        Color = color;
        ForegroundColor = foregroundColor;
    }

    /// <summary>The colour itself.</summary>
    public Color Color { get; }

    /// <summary>The colour of text and icons drawn on <see cref="Color"/>.</summary>
    public Color ForegroundColor { get; }

    /// <summary>Pairs <paramref name="color"/> with black or white, whichever contrasts more.</summary>
    internal static ColorPair WithContrast(Color color)
    {
        // Relative luminance with the sRGB weights; above about half, dark text reads better.
        double luminance = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255;
        return new ColorPair(color, luminance > 0.5 ? System.Windows.Media.Colors.Black : System.Windows.Media.Colors.White);
    }
}
