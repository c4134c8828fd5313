/*
 * A process-wide, settable version string that stays null until something assigns it.
 */
namespace WeldeRia.WPF.Stores;

public static class CurrentAppVersion
{
    public static string? Version { get; set; }
}
