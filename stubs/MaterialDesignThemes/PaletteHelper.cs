// Stand-in for the MaterialDesign library: reads and writes the theme brushes in the application's resources.
using System.Windows;
using System.Windows.Media;
using MaterialDesignColors;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Reads and applies the theme. Its brushes live in the theme dictionary (Themes/MaterialDesign.xaml)
/// among the application's merged dictionaries, so dictionaries merged after it override them.
/// </summary>
public class PaletteHelper
{
    /// <summary>Key of the base theme; also marks the theme dictionary.</summary>
    private const string BaseThemeKey = "MaterialDesign.Theme.Base";
    private const string Prefix = "MaterialDesign.Brush.";

    /// <summary>The theme in effect, or the default light one when none is applied.</summary>
    public Theme GetTheme()
    {
        var theme = new Theme();
        if (FindThemeDictionary() is not { } dictionary) return theme;
        if (dictionary[BaseThemeKey] is BaseTheme baseTheme) theme.SetBaseTheme(baseTheme);
        theme.PrimaryMid = ReadPair(dictionary, "Primary") ?? theme.PrimaryMid;
        theme.SecondaryMid = ReadPair(dictionary, "Secondary") ?? theme.SecondaryMid;
        return theme;
    }

    /// <summary>
    /// Writes the brushes MaterialDesign.Brush.Foreground, .Background, .Card.Background, .Primary,
    /// .Primary.Foreground, .Secondary and .Secondary.Foreground into the theme dictionary, which is
    /// merged first if the application has not merged it.
    /// </summary>
    /// <exception cref="InvalidOperationException">No WPF application is running.</exception>
    public void SetTheme(Theme theme)
    {
        var dictionary = FindThemeDictionary();
        if (dictionary is null)
        {
            var resources = Application.Current?.Resources ?? throw new InvalidOperationException("SetTheme needs a running Application.");
            dictionary = new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/MaterialDesignThemes;component/Themes/MaterialDesign.xaml"),
            };
            resources.MergedDictionaries.Insert(0, dictionary);
        }

        bool dark = theme.Base == BaseTheme.Dark;
        dictionary[BaseThemeKey] = theme.Base;
        Write(dictionary, "Background", dark ? Color.FromRgb(0x12, 0x12, 0x12) : Color.FromRgb(0xFF, 0xFF, 0xFF));
        Write(dictionary, "Foreground", dark ? Color.FromRgb(0xEE, 0xEE, 0xEE) : Color.FromRgb(0x21, 0x21, 0x21));
        Write(dictionary, "Card.Background", dark ? Color.FromRgb(0x2A, 0x2A, 0x2A) : Color.FromRgb(0xFF, 0xFF, 0xFF));
        Write(dictionary, "Primary", theme.PrimaryMid.Color);
        Write(dictionary, "Primary.Foreground", theme.PrimaryMid.ForegroundColor);
        Write(dictionary, "Secondary", theme.SecondaryMid.Color);
        Write(dictionary, "Secondary.Foreground", theme.SecondaryMid.ForegroundColor);
    }

    private static ResourceDictionary? FindThemeDictionary() =>
        Application.Current?.Resources.MergedDictionaries.FirstOrDefault(d => d.Contains(BaseThemeKey));

    private static ColorPair? ReadPair(ResourceDictionary dictionary, string name) =>
        dictionary[Prefix + name] is SolidColorBrush brush && dictionary[Prefix + name + ".Foreground"] is SolidColorBrush text
            ? new ColorPair(brush.Color, text.Color)
            : null;

    private static void Write(ResourceDictionary dictionary, string name, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        dictionary[Prefix + name] = brush;
    }
}
