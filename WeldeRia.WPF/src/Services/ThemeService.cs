using MaterialDesignColors;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Media;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Who paints the window. Two layers, in this order: <c>BaseTheme</c> first, from
/// <c>MaterialDesignThemes.Wpf</c>; and only after it, our own palette on top, so a
/// <c>DynamicResource</c> of ours wins wherever both speak.
/// </summary>
public static class ThemeService
{
    /// <summary>
    /// Our own colors rather than Material Design's defaults.
    /// </summary>
    private static readonly Color LightPrimary = Color.FromRgb(10, 95, 242);
    private static readonly Color DarkPrimary = Color.FromRgb(35, 131, 226);
    private static readonly Color LightSecondary = Colors.Black;

    /// <summary>
    /// Singles our palette's ResourceDictionary out among the merged dictionaries; the value
    /// underneath says which theme is already in place.
    /// </summary>
    private const string PaletteMarkerKey = "WeldeRia.Palette";

    /// <summary>
    /// Applies the Material Design base theme, then puts our own palette for it in place of the
    /// one already merged.
    /// </summary>
    public static void Apply(AppTheme theme)
    {
        // Finds our palette by its marker key rather than by position, since other merged
        // dictionaries may sit before it.
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        int existing = -1;
        for (int i = 0; i < dictionaries.Count; i++)
        {
            if (dictionaries[i].Contains(PaletteMarkerKey))
            {
                existing = i;
                break;
            }
        }

        // Same theme already in place: returns before touching Material Design or reloading the
        // palette.
        if (existing >= 0 && dictionaries[existing][PaletteMarkerKey] is string current && current == theme.ToString())
            return;

        PaletteHelper palette = new();
        Theme material = palette.GetTheme();
        if (theme == AppTheme.Dark)
        {
            material.SetBaseTheme(BaseTheme.Dark);
            material.SetPrimaryColor(DarkPrimary);
            // In dark mode the mid shades are set explicitly so text on primary is white and text
            // on secondary is black.
            material.PrimaryMid = new ColorPair(DarkPrimary, Colors.White);
            material.SetSecondaryColor(Colors.White);
            material.SecondaryMid = new ColorPair(Colors.White, Colors.Black);
        }
        else
        {
            material.SetBaseTheme(BaseTheme.Light);
            material.SetPrimaryColor(LightPrimary);
            material.SetSecondaryColor(LightSecondary);
        }
        // The base theme must be set before our palette is merged so our palette's resources
        // override it.
        palette.SetTheme(material);

        ResourceDictionary look = new() { Source = PaletteSource(theme) };
        if (existing >= 0)
        {
            // Replacing at the same index keeps our palette's position among the merged
            // dictionaries, so its precedence over the others is unchanged.
            dictionaries.RemoveAt(existing);
            dictionaries.Insert(existing, look);
            return;
        }

        // First apply: adding last puts our palette after the others, where its keys win.
        dictionaries.Add(look);
    }

    /// <summary>
    /// Applies, then saves; when saving fails the theme still holds until the app closes.
    /// </summary>
    public static void Choose(AppTheme theme, SettingsStore settingsStore, ILogger logger)
    {
        // The theme is applied before saving, so a failed save leaves it showing for this session
        // only.
        Apply(theme);
        try
        {
            settingsStore.SaveTheme(theme);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Saving the theme failed");
            MessageBox.Show(
                "No se pudo guardar la apariencia. Se mantendrá hasta que cierres WeldeRia.\n\nDetalle: " + ex.Message,
                "Ajustes", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The file name follows the enum name, so each AppTheme value needs a matching
    /// Palette.&lt;name&gt;.xaml.
    /// </summary>
    private static Uri PaletteSource(AppTheme theme) =>
        new($"pack://application:,,,/WeldeRia.WPF;component/Resources/Palette.{theme}.xaml");
}
