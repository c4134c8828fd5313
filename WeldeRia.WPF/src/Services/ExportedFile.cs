namespace WeldeRia.WPF.Services;

/// <summary>Opens a file the app has just exported, with the program Windows has for its kind.</summary>
public static class ExportedFile
{
    /// <summary>
    /// No exception is caught here, so a failure to start the program reaches the caller.
    /// </summary>
    public static void Open(string path) => System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
}
