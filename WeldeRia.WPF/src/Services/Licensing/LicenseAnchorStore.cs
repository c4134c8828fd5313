using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Serilog;
using WeldeRia.Domain;
using WeldeRia.Domain.Licensing;
using WeldeRia.WPF.Services.Storage;

namespace WeldeRia.WPF.Services.Licensing;

/// <summary>
/// Keeps the trial anchor and the licence token in two protected copies, a file under
/// <see cref="AppIdentity.MachineDataRoot"/> and a value under <see cref="AppIdentity.LicenseRegistryKeyPath"/>,
/// and reads them back through <see cref="LicenseAnchors.Reconcile"/>, so removing or editing one copy
/// neither restarts nor lengthens the trial.
/// </summary>
/// <remarks>
/// Each copy is sealed with Windows' data protection for this machine: a copy brought from another
/// computer, or edited by hand, cannot be opened and counts as unreadable.
/// </remarks>
public class LicenseAnchorStore
{
    private const string FileName = "license.dat";
    private const string RegistryValueName = "LicenseState";

    /// <summary>Ties the sealed copies to this app, so another program's sealed data never reads as ours.</summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes(AppIdentity.PackId + ".LicenseAnchor");

    /// <summary>Reads every copy and merges them into one anchor and one token.</summary>
    public LicenseReadResult Read()
    {
        var copies = new List<AnchorCopy>();
        var unreadable = 0;
        var absent = 0;

        foreach (var read in new[] { ReadFile(), ReadRegistry() })
        {
            if (read.Absent)
                absent++;
            else if (read.Copy is { } copy)
                copies.Add(copy);
            else
                unreadable++;
        }

        var anchor = LicenseAnchors.Reconcile(copies.Select(copy => copy.Anchor).ToList(), unreadable);
        var tokens = copies.Select(copy => copy.LicenseToken).Where(token => token is not null).Distinct().ToList();
        var validToken = tokens.FirstOrDefault(token => LicenseTokenVerifier.Verify(token!, MachineFingerprint.Current,
            DateTimeOffset.UtcNow, LicenseBindingPhase.ExpirySemantics).Outcome == LicenseVerificationOutcome.Valid);

        // A copy that is missing, unreadable or different from the others is written again from the
        // merged state; with no copy at all there is nothing to repair.
        var needsRepair = anchor is not null
            && (unreadable > 0 || absent > 0
                || copies.Select(copy => copy.Anchor).Distinct().Count() > 1
                || copies.Select(copy => copy.LicenseToken).Distinct().Count() > 1);

        return new LicenseReadResult(anchor, validToken ?? tokens.FirstOrDefault(), validToken is not null, needsRepair);
    }

    /// <summary>
    /// Writes the anchor and the token to every copy. A copy that cannot be written is logged and
    /// left; the next read repairs it from the others.
    /// </summary>
    public void Write(TrialAnchor anchor, string? licenseToken)
    {
        byte[] sealedCopy;
        try
        {
            sealedCopy = Seal(new AnchorCopy(anchor, licenseToken));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not seal the licence copies");
            return;
        }

        try
        {
            Directory.CreateDirectory(AppIdentity.MachineDataRoot);
            AtomicFile.WriteAllText(FilePath, Convert.ToBase64String(sealedCopy));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not write the licence file copy");
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(AppIdentity.LicenseRegistryKeyPath);
            key.SetValue(RegistryValueName, sealedCopy, RegistryValueKind.Binary);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not write the licence registry copy");
        }
    }

    private static string FilePath => Path.Combine(AppIdentity.MachineDataRoot, FileName);

    private static CopyRead ReadFile()
    {
        try
        {
            if (!File.Exists(FilePath))
                return CopyRead.Missing;

            return Open(Convert.FromBase64String(File.ReadAllText(FilePath)));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The licence file copy could not be read");
            return CopyRead.Unreadable;
        }
    }

    private static CopyRead ReadRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AppIdentity.LicenseRegistryKeyPath);
            var value = key?.GetValue(RegistryValueName);
            if (value is null)
                return CopyRead.Missing;

            return value is byte[] bytes ? Open(bytes) : CopyRead.Unreadable;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The licence registry copy could not be read");
            return CopyRead.Unreadable;
        }
    }

    /// <summary>Unseals and parses one copy; anything that does not open counts as unreadable.</summary>
    private static CopyRead Open(byte[] sealedCopy)
    {
        try
        {
            var plain = ProtectedData.Unprotect(sealedCopy, Purpose, DataProtectionScope.LocalMachine);
            var copy = JsonSerializer.Deserialize<AnchorCopy>(plain);
            return copy is null ? CopyRead.Unreadable : new CopyRead(false, copy);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            Log.Warning(ex, "A licence copy did not open");
            return CopyRead.Unreadable;
        }
    }

    private static byte[] Seal(AnchorCopy copy) =>
        ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(copy), Purpose, DataProtectionScope.LocalMachine);

    /// <summary>What one copy holds.</summary>
    private sealed record AnchorCopy(TrialAnchor Anchor, string? LicenseToken);

    /// <summary>One copy's read: absent, unreadable (no copy), or the copy.</summary>
    private sealed record CopyRead(bool Absent, AnchorCopy? Copy)
    {
        public static CopyRead Missing { get; } = new(true, null);
        public static CopyRead Unreadable { get; } = new(false, null);
    }
}
