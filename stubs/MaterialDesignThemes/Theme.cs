// Stand-in for the MaterialDesign library: the colours PaletteHelper puts in the application's resources.
using System.Windows.Media;
using MaterialDesignColors;

namespace MaterialDesignThemes.Wpf;

/// <summary>Light or dark surfaces.</summary>
public enum BaseTheme
{
    /// <summary>Light background, dark text.</summary>
    Light,
    /// <summary>Dark background, light text.</summary>
    Dark,
}

/// <summary>
/// A base theme plus primary and secondary colours. Changes take effect when passed to
/// <see cref="PaletteHelper.SetTheme(Theme)"/>.
/// </summary>
public class Theme
{
    /// <summary>Light or dark.</summary>
    internal BaseTheme Base { get; private set; }

    /// <summary>The primary colour and the colour of text on it.</summary>
    public ColorPair PrimaryMid { get; set; } = ColorPair.WithContrast(Color.FromRgb(33, 110, 200));

    /// <summary>The secondary (accent) colour and the colour of text on it.</summary>
    public ColorPair SecondaryMid { get; set; } = ColorPair.WithContrast(Color.FromRgb(0, 150, 136));

    /// <summary>Switches between light and dark surfaces.</summary>
    public void SetBaseTheme(BaseTheme baseTheme) => Base = baseTheme;

    /// <summary>Sets the primary colour, with black or white text on it, whichever contrasts more.</summary>
    public void SetPrimaryColor(Color color) => PrimaryMid = ColorPair.WithContrast(color);

    /// <summary>Sets the secondary colour, with black or white text on it, whichever contrasts more.</summary>
    public void SetSecondaryColor(Color color) => SecondaryMid = ColorPair.WithContrast(color);
}
