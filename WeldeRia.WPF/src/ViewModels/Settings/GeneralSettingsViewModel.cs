/*
 * Edits the general business settings: name, address and phone with validation, a logo, and the
 * date and time display styles. The constructor copies current values from the settings store,
 * builds a labelled option for each date and time style, and loads a preview of the stored logo.
 * SelectLogo and ClearLogo change only pending state: the preview, the chosen file path and the
 * remove flag. No logo file is saved or deleted until ApplyTo writes the fields into a Settings
 * object and resolves the final logo path.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WeldeRia.Domain.Text;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Settings;

/// <summary>
/// Pairs a style value with the text shown for it in the option lists.
/// </summary>
public sealed record FormatOption<T>(T Value, string Display);

public partial class GeneralSettingsViewModel : ObservableValidator, ISettingsSection
{
    /// <summary>
    /// NotifyDataErrorInfo makes each generated setter validate the new value against these
    /// attributes, so errors are reported to the view as the user types.
    /// </summary>
    [Required(ErrorMessage = "Este campo no puede estar vacío")]
    [MaxLength(30, ErrorMessage = "Máximo 30 carácteres")]
    [NotifyDataErrorInfo]
    [ObservableProperty] private string businessName = string.Empty;

    [MaxLength(80, ErrorMessage = "Máximo 80 carácteres")]
    [NotifyDataErrorInfo]
    [ObservableProperty] private string businessAddress = string.Empty;

    [MaxLength(30, ErrorMessage = "Máximo 30 carácteres")]
    [NotifyDataErrorInfo]
    [ObservableProperty] private string businessPhone = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLogo))]
    private BitmapImage? logoPreview;

    /// <summary>
    /// Holds the absolute path of a newly picked file, or null when none is pending. It takes
    /// precedence over RemoveLogo in ResolveLogoPath.
    /// </summary>
    [ObservableProperty] private string? selectedLogoPath;
    [ObservableProperty] private bool removeLogo;

    public bool HasLogo => LogoPreview is not null;

    public IReadOnlyList<FormatOption<DateStyle>> DateStyles { get; }
    public IReadOnlyList<FormatOption<TimeStyle>> TimeStyles { get; }

    [ObservableProperty] private DateStyle selectedDateStyle;
    [ObservableProperty] private TimeStyle selectedTimeStyle;

    private readonly ProductImageService _productImageService;
    /// <summary>
    /// The stored relative logo path, captured once. It is the baseline that ResolveLogoPath keeps,
    /// replaces or deletes.
    /// </summary>
    private readonly string? _originalLogoPath;

    public GeneralSettingsViewModel(
        SettingsStore settingsStore,
        ProductImageService productImageService)
    {
        _productImageService = productImageService;

        BusinessName = settingsStore.BusinessName;
        BusinessAddress = settingsStore.BusinessAddress;
        BusinessPhone = settingsStore.BusinessPhone;

        var today = DateTime.Today;
        // Each label shows today's date rendered in that style, followed by the style's
        // description in parentheses.
        DateStyles = Enum.GetValues<DateStyle>()
            .Select(style => new FormatOption<DateStyle>(
                style,
                new DateTimeDisplay(style, TimeStyle.Hours24).Date(today) + " (" + DateTimeDisplay.Describe(style) + ")"))
            .ToList();

        // Uses a sample time of 14:30 today, an afternoon hour, so each time style's rendering can
        // be compared.
        var afternoon = today.AddHours(14).AddMinutes(30);
        TimeStyles = Enum.GetValues<TimeStyle>()
            .Select(style => new FormatOption<TimeStyle>(
                style,
                new DateTimeDisplay(DateStyle.DayMonthYear, style).Time(afternoon) + " (" + DateTimeDisplay.Describe(style) + ")"))
            .ToList();

        // Set after the option lists exist, so the selection matches an entry when the view binds.
        SelectedDateStyle = settingsStore.DateStyle;
        SelectedTimeStyle = settingsStore.TimeStyle;

        // Must be assigned before LoadExistingLogoPreview, which reads it.
        _originalLogoPath = settingsStore.LogoPath;

        LoadExistingLogoPreview();
    }

    public void ApplyTo(Stores.Settings settings)
    {
        settings.BusinessName = BusinessName;
        settings.BusinessAddress = BusinessAddress;
        settings.BusinessPhone = BusinessPhone;

        // This can save or delete files and show an error box, so ApplyTo has side effects beyond
        // assignment.
        settings.LogoPath = ResolveLogoPath();

        settings.DateStyle = SelectedDateStyle;
        settings.TimeStyle = SelectedTimeStyle;
    }

    /// <summary>
    /// A pending new file is saved through the service. The old file is deleted only when the
    /// returned path differs, compared case-insensitively, so a save that returns the same path
    /// does not have that path deleted. Failures show an error and keep the original path.
    /// </summary>
    private string? ResolveLogoPath()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(SelectedLogoPath))
            {
                var newRelativePath = _productImageService.SaveBusinessLogo(SelectedLogoPath);

                if (!string.Equals(newRelativePath, _originalLogoPath, StringComparison.OrdinalIgnoreCase))
                {
                    _productImageService.DeleteImage(_originalLogoPath);
                }

                return newRelativePath;
            }

            // Reached only when no new file is pending, so a later selection overrides an earlier
            // ClearLogo.
            if (RemoveLogo)
            {
                _productImageService.DeleteImage(_originalLogoPath);
                return null;
            }

            return _originalLogoPath;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo guardar el logo del negocio.\n" +
                $"Detalle: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return _originalLogoPath;
        }
    }

    [RelayCommand]
    private void SelectLogo()
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            Multiselect = false,
            CheckFileExists = true,
        };

        if (openFileDialog.ShowDialog() != true)
        {
            return;
        }

        var filePath = openFileDialog.FileName;

        // The extension is checked again here, independent of the dialog filter.
        if (!IsSupportedImageExtension(filePath))
        {
            MessageBox.Show(
                "Formato de imagen no permitido. Usa PNG o JPG.",
                "Imagen inválida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The limit is 20 × 1024 × 1024 = 20,971,520 bytes.
        if (!IsFileSizeValid(filePath))
        {
            MessageBox.Show(
                "La imagen seleccionada supera el tamaño máximo de 20 MB.",
                "Imagen muy pesada",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The preview is decoded first. If decoding throws, SelectedLogoPath and RemoveLogo
            // stay unchanged, so an unreadable file is never passed on to be saved.
            LogoPreview = LoadPreviewImage(filePath);
            SelectedLogoPath = filePath;
            RemoveLogo = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo cargar la imagen seleccionada. Verifica que el archivo sea válido.\n" +
                $"Detalle: {ex.Message}",
                "Imagen inválida",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ClearLogo()
    {
        // The pending selection is cleared as well, so ResolveLogoPath takes the remove branch.
        LogoPreview = null;
        SelectedLogoPath = null;
        RemoveLogo = true;
    }

    private void LoadExistingLogoPreview()
    {
        var absolutePath = ProductImageService.GetAbsolutePath(_originalLogoPath);
        // A null path or a missing file leaves the form without a preview.
        if (absolutePath is null || !File.Exists(absolutePath))
        {
            return;
        }

        try
        {
            LogoPreview = LoadPreviewImage(absolutePath);
        }
        catch
        {
            // Imagen existente no legible: queda sin preview pero no debe romper el formulario.
        }
    }

    private static bool IsSupportedImageExtension(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        // Path.GetExtension includes the dot. The comparison ignores case, so ".PNG" is accepted.
        return extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFileSizeValid(string filePath)
    {
        var fileSize = new FileInfo(filePath).Length;
        return fileSize <= 20L * 1024 * 1024;
    }

    private static BitmapImage LoadPreviewImage(string filePath)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when the
        // method returns. Freeze makes the bitmap read-only and usable from other threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();

        return bitmap;
    }
}
