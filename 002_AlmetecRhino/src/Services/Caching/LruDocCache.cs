/*
 * Holds up to a fixed number of documents keyed by string in one list, ordered from least recently
 * used at the front to most recent at the end, with every access under one lock. GetOrRead probes
 * the key's modified time. On a match it returns the cached document and moves it to the end. On a
 * mismatch it disposes the stale copy and reads again. New documents are appended, and front
 * entries are disposed while the count exceeds capacity.
 */
namespace Almetec.Rhino.Services.Caching;

public sealed class LruDocCache<TDoc>
    where TDoc : class
{
    private readonly int _capacity;
    private readonly Func<string, TDoc?> _reader;
    private readonly Action<TDoc> _disposer;
    private readonly Func<string, DateTime> _modifiedProbe;
    private readonly object _lock = new();
    private readonly List<Entry> _entries = new();

    public LruDocCache(
        int capacity,
        Func<string, TDoc?> reader,
        Action<TDoc> disposer,
        Func<string, DateTime> modifiedProbe)
    {
        if (capacity < 1)
            throw new ArgumentOutOfRangeException(nameof(capacity), "capacity must be >= 1");

        _capacity = capacity;
        _reader = reader;
        _disposer = disposer;
        _modifiedProbe = modifiedProbe;
    }

    /// <summary>
    /// The cache owns the documents it returns: a later eviction, reread or ClearAll disposes them.
    /// </summary>
    public TDoc? GetOrRead(string key)
    {
        lock (_lock)
        {
            // The probe runs before the reader, so a file rewritten in between is stored with the
            // older time and is read again on the next call.
            var modifiedUtc = _modifiedProbe(key);
            for (var i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                if (entry.Key != key)
                    continue;

                if (entry.ModifiedUtc == modifiedUtc)
                {
                    Touch(i);
                    return entry.Doc;
                }

                _entries.RemoveAt(i);
                _disposer(entry.Doc);
                break;
            }

            var doc = _reader(key);
            // A null read leaves no entry for the key, even when a stale entry was just disposed
            // above.
            if (doc is null)
                return null;

            _entries.Add(new Entry
            {
                Key = key,
                Doc = doc,
                ModifiedUtc = modifiedUtc
            });
            EvictIfNeeded();
            return doc;
        }
    }

    public void ClearAll()
    {
        lock (_lock)
        {
            foreach (var entry in _entries)
            {
                _disposer(entry.Doc);
            }
            _entries.Clear();
        }
    }

    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _entries.Count;
            }
        }
    }

    private void Touch(int index)
    {
        // Already the most recent entry, so nothing moves.
        if (index == _entries.Count - 1)
            return;

        var entry = _entries[index];
        _entries.RemoveAt(index);
        _entries.Add(entry);
    }

    private void EvictIfNeeded()
    {
        while (_entries.Count > _capacity)
        {
            // Index 0 is the least recently used entry.
            var victim = _entries[0];
            _entries.RemoveAt(0);
            _disposer(victim.Doc);
        }
    }

    private sealed class Entry
    {
        public required string Key;
        public required TDoc Doc;
        public required DateTime ModifiedUtc;
    }
}
