using System.Text.Json;

namespace TorrentClipper.Core.Cache;

/// <summary>
/// Every public operation takes one lock, so pin-file read-modify-write cycles in this instance
/// never interleave.
/// </summary>
public sealed class CacheManager
{
    private readonly string _cacheRoot;
    private readonly string _pinsFile;
    private readonly object _lock = new();

    public string CacheRoot => _cacheRoot;

    public CacheManager(string cacheRoot)
    {
        // A relative root resolves against the working directory, which changes;
        // pin one absolute location up front.
        if (string.IsNullOrWhiteSpace(cacheRoot))
        {
            throw new ArgumentException("Cache root cannot be empty.", nameof(cacheRoot));
        }

        _cacheRoot = Path.GetFullPath(cacheRoot);
        _pinsFile = Path.Combine(_cacheRoot, ".pins.json");
    }

    /// <summary>Every per-torrent cache folder, newest first.</summary>
    public IReadOnlyList<CacheEntryInfo> ListEntries()
    {
        lock (_lock)
        {
            if (!Directory.Exists(_cacheRoot))
            {
                return Array.Empty<CacheEntryInfo>();
            }

            var pins = LoadPins();
            var entries = new List<CacheEntryInfo>();
            foreach (var dir in Directory.GetDirectories(_cacheRoot))
            {
                var id = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(id) || id.StartsWith('.'))
                {
                    continue;  // hidden folders are not cache entries
                }

                var (size, lastWrite) = MeasureDirectory(dir);
                entries.Add(new CacheEntryInfo(id, dir, size, lastWrite, pins.Contains(id)));
            }

            // Newest first for display; EnforceLimit re-sorts oldest first for eviction.
            return entries.OrderByDescending(e => e.LastWriteUtc).ToList();
        }
    }

    /// <summary>
    /// This re-measures every file in the cache on each call.
    /// </summary>
    public long GetTotalUsedBytes() => ListEntries().Sum(e => e.SizeBytes);

    /// <summary>Pinned entries are never removed by the limit enforcement or Clear all.</summary>
    public void SetPinned(string entryId, bool pinned)
    {
        lock (_lock)
        {
            // The pin file lives inside the root, so the folder must exist before saving.
            Directory.CreateDirectory(_cacheRoot);
            var pins = LoadPins();
            if (pinned)
            {
                pins.Add(entryId);
            }
            else
            {
                pins.Remove(entryId);
            }

            SavePins(pins);
        }
    }

    public bool ClearEntry(string entryId)
    {
        lock (_lock)
        {
            var dir = Path.Combine(_cacheRoot, entryId);
            if (!Directory.Exists(dir))
            {
                return false;
            }

            try
            {
                Directory.Delete(dir, recursive: true);
                // Pins are dropped only after the folder is gone, so a failed delete keeps the
                // pin.
                var pins = LoadPins();
                if (pins.Remove(entryId))
                {
                    SavePins(pins);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Removes every unpinned entry; returns how many were removed.</summary>
    public int ClearAllUnpinned()
    {
        var removed = 0;
        // The lock is held from the listing to the last delete, so an entry pinned in between
        // is not removed.
        lock (_lock)
        {
            foreach (var entry in ListEntries().Where(e => !e.IsPinned))
            {
                if (ClearEntry(entry.Id))
                {
                    removed++;
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Removes the oldest unpinned entries until total usage fits under the limit.
    /// Returns how many entries were removed.
    /// </summary>
    public int EnforceLimit(long maxBytes, IReadOnlySet<string>? protectedIds = null)
    {
        // A limit of zero or less turns enforcement off.
        if (maxBytes <= 0)
        {
            return 0;
        }

        // As in ClearAllUnpinned, the lock spans the listing and the deletes.
        lock (_lock)
        {
            var entries = ListEntries();
            var total = entries.Sum(e => e.SizeBytes);
            if (total <= maxBytes)
            {
                return 0;
            }

            var removed = 0;
            foreach (var entry in entries.OrderBy(e => e.LastWriteUtc))
            {
                // Example: limit 100 and oldest-first sizes 60, 30, 50 (total 140). Removing 60 leaves
                // 80, so the loop stops.
                if (total <= maxBytes)
                {
                    break;
                }

                if (entry.IsPinned || (protectedIds is not null && protectedIds.Contains(entry.Id)))
                {
                    continue;  // never evict what an active job is using
                }

                if (ClearEntry(entry.Id))
                {
                    // A failed delete leaves total unchanged, and the loop moves on to the next-oldest
                    // entry.
                    total -= entry.SizeBytes;
                    removed++;
                }
            }

            return removed;
        }
    }

    private HashSet<string> LoadPins()
    {
        // A missing or unreadable pin file gives an empty set, so every entry counts as unpinned.
        // Ids compare case-insensitively.
        if (!File.Exists(_pinsFile))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_pinsFile));
            return list is null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void SavePins(HashSet<string> pins)
    {
        // Write-then-move so a crash can never leave a half-written pin file behind.
        var temp = $"{_pinsFile}.{Environment.ProcessId}.tmp";
        // The process id in the temp name keeps processes off each other's temp file. Sorting
        // keeps the file content stable.
        File.WriteAllText(temp, JsonSerializer.Serialize(pins.OrderBy(p => p).ToArray()));
        File.Move(temp, _pinsFile, overwrite: true);
    }

    private static (long Size, DateTime LastWriteUtc) MeasureDirectory(string dir)
    {
        long size = 0;
        // Starting from the folder's own time gives an empty folder a usable timestamp.
        var lastWrite = Directory.GetLastWriteTimeUtc(dir);
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var info = new FileInfo(file);
                    size += info.Length;
                    if (info.LastWriteTimeUtc > lastWrite)
                    {
                        lastWrite = info.LastWriteTimeUtc;
                    }
                }
                catch
                {
                    // Ignore files that vanish while we measure.
                }
            }
        }
        catch
        {
            // Ignore directories that vanish while we measure.
        }

        return (size, lastWrite);
    }
}
