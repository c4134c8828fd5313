using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using WeldeRia.Domain;

namespace WeldeRia.WPF.Services.Licensing;

/// <summary>
/// The code that tells this computer apart: sent with an activation, checked against a licence
/// and sealed into a rescue request.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>Bytes of the hash kept: 16 bytes, written as 32 hex digits.</summary>
    private const int Bytes = 16;

    /// <summary>Hex digits per group in the form shown to the user.</summary>
    private const int GroupLength = 4;

    private static readonly Lazy<string> _current = new(Compute);

    /// <summary>This computer's fingerprint: 32 upper-case hex digits, the same on every start.</summary>
    public static string Current => _current.Value;

    /// <summary>The fingerprint in groups of four digits, easier to read out over the phone.</summary>
    public static string CurrentDisplay => string.Join("-", Enumerable
        .Range(0, Current.Length / GroupLength)
        .Select(group => Current.Substring(group * GroupLength, GroupLength)));

    /// <summary>Hashes Windows' own machine id with the app's pack id, so the id itself never leaves the computer.</summary>
    private static string Compute()
    {
        var source = ReadMachineGuid() ?? Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(AppIdentity.PackId + "|" + source));
        return Convert.ToHexString(hash, 0, Bytes);
    }

    /// <summary>The id Windows gives the installation, or null when it cannot be read.</summary>
    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view: the value is not mirrored into the 32-bit one.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptography?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not read the machine id; the computer name stands in for it");
            return null;
        }
    }
}
