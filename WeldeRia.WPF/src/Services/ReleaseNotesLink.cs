namespace WeldeRia.WPF.Services;

/// <summary>
/// Destinio de <c>WeldeRia.Domain.Updates.ReleaseNotesAddress</c>: abre el release en el
/// navegador del usuario al pulsar el enlace de 'What's new in vX.Y.Z'.
/// </summary>
/// <remarks>
/// El dominio construye la dirección; aquí queda solo la apertura.
/// </remarks>
public static class ReleaseNotesLink
{
    /// <summary>
    /// No exception is caught here, so a failure to start the browser reaches the caller.
    /// </summary>
    public static void Open(string version) => System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo(WeldeRia.Domain.Updates.ReleaseNotesAddress.For(version))
        { UseShellExecute = true });
}
