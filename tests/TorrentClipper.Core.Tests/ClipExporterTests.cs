/*
 * Runs clip exports end to end against a local test swarm and a running engine, with the stub
 * ffmpeg tools from the repository passed in as the tool folder. One test goes through the batch
 * queue and checks that a job completes while only part of the torrent is downloaded. The others
 * call the exporter directly through StartAsync, which opens the torrent into the cache root. They
 * check that re-encoding modes give the right container and length and leave no wanted pieces, and
 * that an MPEG-TS source, whose plan is only estimated, needs strict-miss retries to finish.
 */
using TorrentClipper.Core.Cache;
using TorrentClipper.Core.Export;
using TorrentClipper.Core.Queue;

namespace TorrentClipper.Core.Tests;

[Collection(TestSwarm.Collection)]
public sealed class ClipExporterTests
{
    private static readonly string FfmpegStubs = Path.Combine(TestSwarm.RepoRoot(), "stubs", "ffmpeg");

    [Fact]
    public async Task Queued_job_becomes_a_clip_from_only_the_pieces_it_needs()
    {
        var swarm = new TestSwarm();
        // 64 KiB pieces, so a 5 s clip touches only some of the file's pieces.
        var torrent = swarm.AddTorrent(TestMedia.Make("mkv"), 64 * 1024);
        var work = Directory.CreateTempSubdirectory("tc-export-").FullName;
        var cache = new CacheManager(Path.Combine(work, "cache"));
        await using var engine = await swarm.StartEngineAsync();
        await using var queue = new BatchQueueProcessor(new BatchQueueStore(Path.Combine(work, "queue.json")), new ClipExporter(engine, cache, FfmpegStubs));
        queue.Start();

        var job = queue.Enqueue(new BatchJob
        {
            Source = torrent,
            Start = TimeSpan.FromSeconds(7),
            End = TimeSpan.FromSeconds(12),
            OutputPath = Path.Combine(work, "out", "clip.mkv"),
        });
        // The wait ends on either final state, so a failed job ends the wait at once instead of
        // running to the limit.
        await TestMedia.WaitUntil(() => job.Status is BatchJobStatus.Completed or BatchJobStatus.Failed, 60);

        // LastError is the assertion message, so a failed job reports its reason.
        Assert.True(job.Status == BatchJobStatus.Completed, job.LastError);
        // 7 s to 12 s asks for 5 s; up to 6.1 s is accepted for this path.
        Assert.InRange(TestMedia.ProbeSeconds(job.OutputPath), 5, 6.1);
        var status = await engine.GetStatusAsync(job.TorrentId);
        // At least one piece but not all of them, which shows the export fetched only the pieces
        // it needed.
        Assert.InRange(status.HaveCount, 1, status.NumPieces - 1);
        // The one cache entry is named by the torrent id.
        Assert.Equal(job.TorrentId, Assert.Single(cache.ListEntries()).Id);
    }

    [Theory]
    [InlineData("mp4", ClipExportMode.FrameAccurateReencode, "clip.mkv", "matroska")]
    [InlineData("mkv", ClipExportMode.EditorReadyMp4, "clip.mp4", "mp4")]
    public async Task Reencoding_modes_cut_the_exact_range(string source, ClipExportMode mode, string output, string format)
    {
        var (engine, exporter, torrentId, work) = await StartAsync(source);
        // The discard variable only disposes the engine when the test ends.
        await using var _ = engine;

        var result = await exporter.ExportAsync(new ClipExportRequest(
            torrentId, 0, TimeSpan.FromSeconds(7), TimeSpan.FromSeconds(12), Path.Combine(work, output), mode));

        // The re-encoding modes must land within about a tenth of a second of the 5 s asked for.
        Assert.InRange(TestMedia.ProbeSeconds(result.OutputPath), 4.9, 5.2);
        // ffprobe prints a format name list such as "matroska,webm", so the test checks that it
        // contains the expected name.
        Assert.Contains(format, TestMedia.Run("ffprobe", "-v", "error", "-show_entries", "format=format_name", "-of", "csv=p=0", result.OutputPath));
        // Once the export is done, no pieces are left marked as wanted.
        Assert.Empty((await engine.GetStatusAsync(torrentId)).WantedPieces);
    }

    [Fact]
    public async Task Pieces_read_outside_the_plan_are_fetched_and_ffmpeg_run_again()
    {
        // An MPEG-TS plan is only an estimate around the clip, and ffmpeg's seek reads outside it.
        var (engine, exporter, torrentId, work) = await StartAsync("ts");
        await using var _ = engine;

        var result = await exporter.ExportAsync(new ClipExportRequest(
            torrentId, 0, TimeSpan.FromSeconds(7), TimeSpan.FromSeconds(12), Path.Combine(work, "clip.mkv"), ClipExportMode.FrameAccurateReencode));

        // Probing and the clip each read several pieces past the plan; a retry fetches each overflow whole.
        Assert.InRange(result.StrictRetryCount, 1, 2);
        Assert.InRange(result.ExtraPiecesFetchedOnStrictMiss, 1, 16);
        // With no index, video starts at the first keyframe after the seek, up to 2 s late.
        Assert.InRange(TestMedia.ProbeSeconds(result.OutputPath), 4.9, 7.1);
        // Once the export succeeds, no strict misses remain recorded.
        Assert.Empty(await engine.GetStrictMissesAsync(torrentId));
    }

    private static async Task<(Engine.EngineHost Engine, ClipExporter Exporter, string TorrentId, string Work)> StartAsync(string source)
    {
        var swarm = new TestSwarm();
        var torrent = swarm.AddTorrent(TestMedia.Make(source), 64 * 1024);
        var work = Directory.CreateTempSubdirectory("tc-export-").FullName;
        var cache = new CacheManager(Path.Combine(work, "cache"));
        var engine = await swarm.StartEngineAsync();
        // The cache root is the save folder, so downloaded pieces land inside the cache.
        var info = await engine.OpenTorrentAsync(torrent, cache.CacheRoot);
        return (engine, new ClipExporter(engine, cache, FfmpegStubs), info.TorrentId, work);
    }
}
