/*
 * Keeps at most one pending rescue request as JSON in one file under the data root. Save writes it
 * through AtomicFile, Read returns it or null, and Delete removes it once used. Read and Delete
 * log failures instead of throwing, so an unreadable file reads as no pending request.
 */
using System.IO;
using System.Text.Json;
using WeldeRia.Domain.Users;
using WeldeRia.WPF.Services.Storage;

namespace WeldeRia.WPF.Stores;

/// <summary>A rescue request saved with its Pedido until it is used.</summary>
public sealed record PendingRescue(RescueRequest Request, string Pedido);

public class RescueRequestStore
{
    private readonly string _path;

    public RescueRequestStore(DataLayout layout) => _path = Path.Combine(layout.Root, "rescue-request.json");

    public PendingRescue? Read()
    {
        try
        {
            // A missing file means nothing is pending.
            return File.Exists(_path) ? JsonSerializer.Deserialize<PendingRescue>(File.ReadAllText(_path)) : null;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not read the pending rescue request");
            return null;
        }
    }

    public void Save(PendingRescue pending) => AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(pending));

    public void Delete()
    {
        try
        {
            File.Delete(_path);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not delete the used rescue request");
        }
    }
}
