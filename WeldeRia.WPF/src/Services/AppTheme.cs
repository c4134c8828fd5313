namespace WeldeRia.WPF.Services;

/// <summary>
/// The colour theme of the app. Each name is also the name of its palette file,
/// <c>Resources/Palette.{name}.xaml</c>.
/// </summary>
public enum AppTheme
{
    /// <summary>The light theme; the default.</summary>
    Light = 0,

    /// <summary>The dark theme.</summary>
    Dark = 1,
}
