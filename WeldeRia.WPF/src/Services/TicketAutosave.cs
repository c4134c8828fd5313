using System.Threading;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.Sale;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.ViewModels.Sale;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Saves the open ticket in the background whenever the cart changes, writing only the latest
/// version.
/// </summary>
public sealed class TicketAutosave
{
    private readonly SaleCartStore _cart;
    private readonly HeldSaleQuery _query;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Version counter; each copy takes the next number, and only the copy holding the current
    /// number gets written.
    /// </summary>
    private int _latest;
    /// <summary>
    /// Pause count; nested Pause calls stack and each Resumer undoes one.
    /// </summary>
    private int _paused;

    public TicketAutosave(SaleCartStore cart, HeldSaleQuery query)
    {
        _cart = cart;
        _query = query;
        // Every cart change triggers a background save; the handler is never removed, so this
        // object lives as long as the cart.
        _cart.Changed += Save;
    }

    public void Save()
    {
        var copy = Copy();
        if (copy is not { Ticket: { } ticket, Version: var version }) return;

        // Fire and forget: failures are logged inside Write, never surfaced.
        _ = Task.Run(() => Write(ticket, version));
    }

    /// <summary>
    /// Like <see cref="Save"/>, but returns the write so the caller can wait for it.
    /// </summary>
    public Task SaveAndWaitAsync()
    {
        var copy = Copy();
        return copy is { Ticket: { } ticket, Version: var version }
            ? Task.Run(() => Write(ticket, version))
            : Task.CompletedTask;
    }

    /// <summary>
    /// Writes on the calling thread, for when the window is about to close; a write already under
    /// way can only carry an older version and so cannot undo this one.
    /// </summary>
    public void SaveBeforeClosing()
    {
        var copy = Copy();
        if (copy is { Ticket: { } ticket, Version: var version })
            Write(ticket, version);
    }

    /// <summary>
    /// While it is held no new copy of the ticket is taken or written.
    /// </summary>
    public IDisposable Pause()
    {
        _paused++;
        return new Resumer(this);
    }

    private (HeldSale? Ticket, int Version)? Copy()
    {
        // No copy while paused or without a ticket id; both callers then write nothing.
        if (_paused > 0 || _cart.TicketId is null) return null;
        return (HeldSaleCart.FromCart(_cart, _cart.TicketId.Value, DateTime.UtcNow), Interlocked.Increment(ref _latest));
    }

    private void Write(HeldSale ticket, int version)
    {
        // Only one write runs at a time, so an older version cannot overwrite a newer one in
        // storage.
        _gate.Wait();
        try
        {
            // Only ever the latest version, even if several of them reached here out of order.
            if (version == Volatile.Read(ref _latest)) _query.Save(ticket);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Saving the ticket on screen failed");
        }
        finally
        {
            _gate.Release();
        }
    }

    private sealed class Resumer(TicketAutosave owner) : IDisposable
    {
        private TicketAutosave? _owner = owner;
        public void Dispose()
        {
            // A second Dispose does nothing, so the pause count cannot drop twice for one Pause.
            if (_owner is null) return;
            _owner._paused--;
            _owner = null;
        }
    }
}
