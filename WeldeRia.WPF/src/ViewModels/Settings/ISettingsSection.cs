using System.ComponentModel;

namespace WeldeRia.WPF.ViewModels.Settings;

/// <summary>
/// Data errors from each section let the settings screen block saving while any field is invalid.
/// </summary>
public interface ISettingsSection : INotifyDataErrorInfo
{
    void ApplyTo(Stores.Settings settings);

    /// <summary>
    ///     Devuelve null si la sección no tiene entidad propia en BD (sigue siendo fila K-V).
    ///     Devuelve cadena vacía si guardó bien, o un mensaje de error si falló.
    /// </summary>
    Task<string?> SaveToDatabaseAsync() => Task.FromResult<string?>(null);
}
