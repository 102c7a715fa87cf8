/*
 * Starts the engine host against a local test swarm and uses a random file of 41 pieces, the last
 * one partial. The main test checks that wanted pieces download, that HTTP range requests stream
 * bytes shifted by an offset, and that a strict read fails at the first missing piece. That miss
 * is recorded under the reading consumer and shows up in the diagnostics. A second test checks
 * that startup fails quickly when the sidecar process quits before it is ready.
 */
using TorrentClipper.Core.Engine;

namespace TorrentClipper.Core.Tests;

[Collection(TestSwarm.Collection)]
public sealed class EngineHostTests
{
    private const int PieceLength = 64 * 1024;

    [Fact]
    public async Task Downloads_wanted_pieces_streams_ranges_and_records_strict_misses()
    {
        var swarm = new TestSwarm();
        var content = Path.Combine(Directory.CreateTempSubdirectory("tc-src-").FullName, "data.bin");
        // 40 whole pieces plus 1234 bytes gives 41 pieces.
        var bytes = new byte[40 * PieceLength + 1234];
        // A fixed seed makes the content the same on every run.
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(content, bytes);
        var torrentPath = swarm.AddTorrent(content, PieceLength);
        var saveDir = Directory.CreateTempSubdirectory("tc-save-").FullName;

        await using var engine = await swarm.StartEngineAsync();
        Assert.Equal("127.0.0.1", engine.ListenInterface);
        Assert.True(await engine.PingAsync());
        var info = await engine.OpenTorrentAsync(torrentPath, saveDir);
        Assert.Equal((41, bytes.LongLength), (info.NumPieces, info.Files[0].Size));

        // Piece 4 is passed apart from pieces 5 and 6, and all three are expected to arrive.
        await engine.SetWantedAsync(info.TorrentId, "test", "clip", new[] { 5, 6 }, new[] { 4 });
        // The predicate passed to WaitUntil is synchronous, so the status task is waited on with
        // .Result.
        await TestMedia.WaitUntil(() => engine.GetStatusAsync(info.TorrentId).Result.HaveCount == 3);
        var status = await engine.GetStatusAsync(info.TorrentId);
        Assert.Equal(new[] { 4, 5, 6 }, status.HavePieces);
        // Three whole pieces: 3 × 65536 = 196608 bytes.
        Assert.Equal(3L * PieceLength, status.DownloadedBytes);

        using var http = new HttpClient();
        var stream = new HttpRequestMessage(HttpMethod.Get, engine.BuildStreamUrl(info.TorrentId, 0, consumer: "player", offset: 1000));
        // The range runs from 1310720 to 1441891 inclusive, which is 131172 bytes, or 2 × 65536 +
        // 100.
        stream.Headers.Range = new(20 * PieceLength, 22 * PieceLength + 99);
        var body = await (await http.SendAsync(stream)).Content.ReadAsByteArrayAsync();
        // With offset 1000, request byte 0 maps to file byte 1000, so the expected slice is
        // shifted by the same amount.
        Assert.Equal(bytes.AsSpan(1000 + 20 * PieceLength, 2 * PieceLength + 100).ToArray(), body);

        // Pieces 4-6 and 20-22 are had; a strict read from piece 5 stops at piece 7.
        var strict = new HttpRequestMessage(HttpMethod.Get, engine.BuildStreamUrl(info.TorrentId, 0, strict: true, consumer: "clip"));
        // Pieces 5 and 6 are present and piece 7 is not, so the body breaks partway and the
        // failure shows up while the content is read.
        strict.Headers.Range = new(5 * PieceLength, 9 * PieceLength);
        await Assert.ThrowsAnyAsync<HttpRequestException>(async () =>
            await (await http.SendAsync(strict)).Content.ReadAsByteArrayAsync());
        Assert.Equal(new[] { 7 }, await engine.GetStrictMissesAsync(info.TorrentId, "clip"));
        // Misses are kept per consumer, so the "player" consumer has none.
        Assert.Empty(await engine.GetStrictMissesAsync(info.TorrentId, "player"));
        await engine.ClearStrictMissesAsync(info.TorrentId);
        // Clearing with no consumer given leaves no misses for any consumer.
        Assert.Empty(await engine.GetStrictMissesAsync(info.TorrentId));

        var diagnostics = await engine.GetDiagnosticsAsync();
        // The tracker uses the reserved .invalid domain, so it never resolves.
        Assert.Equal("http://tracker.invalid/announce", Assert.Single(diagnostics.Trackers).Url);
        Assert.Contains(diagnostics.Events, e => e.Message.Contains("strict miss on piece 7"));
    }

    [Fact]
    public async Task Start_fails_when_the_sidecar_exits_before_ready()
    {
        var swarm = new TestSwarm();
        // An empty folder as the Python path leaves the sidecar without its module, so it quits.
        var empty = Directory.CreateTempSubdirectory("tc-nomodule-").FullName;
        var started = DateTime.UtcNow;

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => swarm.StartEngineAsync(pythonPath: empty));

        Assert.Contains("stdout closed", ex.Message);
        // Finishing in under 10 s shows the closed stdout ended the start at once, rather than a
        // timeout.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }
}
