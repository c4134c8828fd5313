/*
 * Holds the appearance section's theme choice. The dark flag starts from the stored theme, and
 * each change to it is applied at once through ThemeService. ApplyTo copies the store's theme into
 * the settings being saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Settings;

public partial class AppearanceSettingsViewModel : ObservableValidator, ISettingsSection
{
    private readonly SettingsStore _settingsStore;
    private readonly ILogger<AppearanceSettingsViewModel> _logger;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLightTheme))]
    private bool isDarkTheme;

    /// <summary>Two radio buttons, one setting: choosing "Light" clears <see cref="IsDarkTheme"/>,
    /// which applies the theme straight away.</summary>
    public bool IsLightTheme
    {
        get => !IsDarkTheme;
        set
        {
            // A false value is ignored, so only choosing Light changes the flag.
            if (value) IsDarkTheme = false;
        }
    }

    public AppearanceSettingsViewModel(SettingsStore settingsStore, ILogger<AppearanceSettingsViewModel> logger)
    {
        _settingsStore = settingsStore;
        _logger = logger;
        // Sets the backing field, not the property, so opening the settings does not apply the
        // theme again.
        isDarkTheme = settingsStore.Theme == AppTheme.Dark;
    }

    public void ApplyTo(Stores.Settings settings) => settings.Theme = _settingsStore.Theme;

    partial void OnIsDarkThemeChanged(bool value) => ThemeService.Choose(value ? AppTheme.Dark : AppTheme.Light, _settingsStore, _logger);
}
