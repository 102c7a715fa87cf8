/*
 * Builds fake cache entries as directories under a temporary root, each holding one file of a
 * chosen size whose file and folder times are back-dated by a chosen number of hours, so the age
 * order is known in advance. The tests then check listing order, size totals, clearing that spares
 * pinned entries, and limit enforcement that spares entries passed in as protected.
 */
using TorrentClipper.Core.Cache;

namespace TorrentClipper.Core.Tests;

public sealed class CacheManagerTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tc-cache-").FullName;

    private void Entry(string id, int bytes, int ageHours)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, id));
        var file = Path.Combine(dir.FullName, "data.bin");
        File.WriteAllBytes(file, new byte[bytes]);
        // The file and its folder get the same back-dated time, so the age order holds whichever
        // of the two is read.
        var when = DateTime.UtcNow.AddHours(-ageHours);
        File.SetLastWriteTimeUtc(file, when);
        Directory.SetLastWriteTimeUtc(dir.FullName, when);
    }

    [Fact]
    public void Lists_newest_first_and_clear_all_keeps_pinned()
    {
        Entry("old", 10, 3);
        Entry("new", 20, 1);
        Entry("mid", 30, 2);
        var cache = new CacheManager(_root);
        cache.SetPinned("old", true);

        Assert.Equal(new[] { "new", "mid", "old" }, cache.ListEntries().Select(e => e.Id));
        // 10 + 20 + 30 bytes across the three entries.
        Assert.Equal(60, cache.GetTotalUsedBytes());

        Assert.Equal(2, cache.ClearAllUnpinned());
        var left = Assert.Single(cache.ListEntries());
        Assert.Equal(("old", true), (left.Id, left.IsPinned));
    }

    [Fact]
    public void Enforce_limit_evicts_oldest_unprotected_until_it_fits()
    {
        Entry("a", 100, 4);
        Entry("b", 100, 3);
        Entry("c", 100, 2);
        Entry("d", 100, 1);
        var cache = new CacheManager(_root);

        // 400 bytes against a 250-byte limit, with "a" protected: "b" then "c" are removed, oldest
        // first, leaving 200 bytes, and "d" (1 h) lists before "a" (4 h).
        var removed = cache.EnforceLimit(250, new HashSet<string> { "a" });

        Assert.Equal(2, removed);
        Assert.Equal(new[] { "d", "a" }, cache.ListEntries().Select(e => e.Id));
        // A zero limit removes nothing here.
        Assert.Equal(0, cache.EnforceLimit(0));
    }
}
