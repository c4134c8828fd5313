using System.IO;
using System.Windows.Media.Imaging;

namespace WeldeRia.WPF.Services;

/// <summary>Most recently used pictures of a list's rows, keyed by file path
/// and reloaded when the file's last write time changes.</summary>
internal sealed class ProductPictureCache
{
    private readonly int _capacity;
    private readonly Func<string, BitmapSource> _load;
    /// <summary>
    /// Path keys ignore case, as Windows paths do, so differently cased spellings share one entry.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<Entry>> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The front of the list is the most recently used entry and the back is the next to evict.
    /// </summary>
    private readonly LinkedList<Entry> _order = new();

    public ProductPictureCache(int capacity, Func<string, BitmapSource> load)
    {
        // A capacity below 1 would evict every picture right after loading it.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        ArgumentNullException.ThrowIfNull(load);
        _capacity = capacity;
        _load = load;
    }

    public int Count => _entries.Count;

    /// <summary>The named picture, loaded when it is not cached or its file has
    /// been written since; null when the file is missing.</summary>
    public BitmapSource? Get(string absolutePath)
    {
        var file = new FileInfo(absolutePath);
        if (!file.Exists)
        {
            // A missing file drops its entry so a stale picture is not returned if the file
            // returns.
            Forget(absolutePath);
            return null;
        }

        var written = file.LastWriteTimeUtc;
        if (_entries.TryGetValue(absolutePath, out var node))
        {
            // An entry is reused only while the file's last write time is unchanged; any rewrite
            // reloads it.
            if (node.Value.Written == written)
            {
                _order.Remove(node);
                _order.AddFirst(node);
                return node.Value.Picture;
            }

            Forget(absolutePath);
        }

        // An exception from the loader propagates and leaves the cache unchanged.
        var picture = _load(absolutePath);
        _entries[absolutePath] = _order.AddFirst(new Entry(absolutePath, written, picture));
        // At most one entry is over capacity after an insert, so evicting the last one restores
        // the limit.
        if (_entries.Count > _capacity)
        {
            Forget(_order.Last!.Value.Path);
        }

        return picture;
    }

    private void Forget(string absolutePath)
    {
        if (_entries.Remove(absolutePath, out var node))
        {
            _order.Remove(node);
        }
    }

    private sealed record Entry(string Path, DateTime Written, BitmapSource Picture);
}
