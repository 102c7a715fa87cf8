using System.Diagnostics;
using System.Globalization;
using TorrentClipper.Core.Cache;
using TorrentClipper.Core.Engine;
using TorrentClipper.Core.Indexing;
using TorrentClipper.Core.Queue;

namespace TorrentClipper.Core.Export;

/// <summary>
/// Turns a clip request into a file: downloads only the pieces the clip's bytes and the container's
/// headers sit in, then has ffmpeg read the clip over the engine's strict URL, which ends a read at
/// the first piece not on disk. Pieces ffmpeg reached beyond the plan are fetched and the run repeated.
/// Also runs the batch queue's jobs.
/// </summary>
public sealed class ClipExporter : IBatchJobExecutor
{
    public static readonly TimeSpan DefaultPieceTimeout = TimeSpan.FromMinutes(2);

    private const int StderrTailLines = 10;

    // The plan's own default margin: how far past a strict miss a retry fetches.
    private const long StrictMissReadAhead = 512 * 1024;

    private readonly EngineHost _engine;
    private readonly CacheManager _cache;
    private readonly string? _ffmpegDir;

    public ClipExporter(EngineHost engine, CacheManager cache, string? ffmpegDir = null)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _ffmpegDir = ffmpegDir;
    }

    public async Task<ClipExportResult> ExportAsync(ClipExportRequest request, IProgress<ClipExportProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var timeout = request.PieceTimeout ?? DefaultPieceTimeout;
        var torrentId = request.TorrentId;
        // Each export has its own consumer, so its wanted pieces and strict misses are its own.
        var consumer = $"export_{Guid.NewGuid():N}";
        try
        {
            var info = await _engine.DescribeTorrentAsync(torrentId, ct).ConfigureAwait(false);
            var file = info.Files.Single(f => f.Index == request.FileIndex);

            var probe = await _engine.RequestProbeEndsAsync(torrentId, request.FileIndex, consumer, ct).ConfigureAwait(false);
            await WaitForPiecesAsync(torrentId, probe, "probe", timeout, progress, ct).ConfigureAwait(false);

            // The engine keeps writing this file, so it is opened to share writing.
            var localPath = Path.Combine(_cache.CacheRoot, info.TorrentId, file.Path);
            MediaIndex index;
            await using (var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                index = await MediaIndexer.IndexAsync(stream, ct).ConfigureAwait(false);
            }
            var plan = index.ResolveClipRange(request.Start, request.End);

            // Header pieces first, so ffmpeg can open the file, then the clip's bytes in order.
            var needed = plan.RequiredHeaderRanges
                .Append(new ByteRange(plan.StartByte, plan.EndByte))
                .SelectMany(r => PiecesOf(file, info.PieceLength, r))
                .Distinct()
                .ToList();
            var prefetched = needed.Count;
            await _engine.SetWantedAsync(torrentId, consumer, "clip", needed, needed, ct).ConfigureAwait(false);
            await WaitForPiecesAsync(torrentId, needed, "clip", timeout, progress, ct).ConfigureAwait(false);

            var outputDir = Path.GetDirectoryName(Path.GetFullPath(request.OutputPath));
            if (!string.IsNullOrEmpty(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            var url = _engine.BuildStreamUrl(torrentId, request.FileIndex, strict: true, consumer: consumer);
            var args = BuildFfmpegArguments(request, plan.ActualKeyframeStart, url);
            var ffmpeg = FfmpegLocator.FindFfmpeg(_ffmpegDir);
            int strictRetries = 0, extraPieces = 0;
            while (true)
            {
                progress?.Report(new ClipExportProgress("ffmpeg", needed.Count, needed.Count, 0, $"Writing clip (attempt {strictRetries + 1})"));
                var (exitCode, stderrTail) = await RunFfmpegAsync(ffmpeg, args, ct).ConfigureAwait(false);
                var misses = await _engine.GetStrictMissesAsync(torrentId, consumer, ct).ConfigureAwait(false);
                if (misses.Count == 0)
                {
                    if (exitCode != 0)
                    {
                        throw new InvalidOperationException($"ffmpeg exited with code {exitCode}: {stderrTail}");
                    }
                    break;
                }
                if (strictRetries >= request.MaxStrictRetries)
                {
                    throw new TransientJobException($"ffmpeg still read missing pieces after {strictRetries} retries: {string.Join(", ", misses)}");
                }

                // A miss is where ffmpeg's in-order read stopped, and it reads on from there, so each
                // missed piece is fetched with those that follow it as far as the plan's default margin
                // reaches. An overflow of several pieces then costs one retry, not one per piece.
                // They go first; the rest stay wanted so nothing already planned is dropped.
                var fetch = misses
                    .SelectMany(p => PiecesOf(file, info.PieceLength, new ByteRange(
                        (long)p * info.PieceLength - file.Offset,
                        Math.Min(file.Size, (long)p * info.PieceLength - file.Offset + StrictMissReadAhead) - 1)))
                    .Distinct()
                    .ToList();
                strictRetries++;
                extraPieces += fetch.Count(p => !needed.Contains(p));
                needed = fetch.Concat(needed).Distinct().ToList();
                await _engine.SetWantedAsync(torrentId, consumer, "clip", needed, fetch, ct).ConfigureAwait(false);
                await WaitForPiecesAsync(torrentId, fetch, "strict retry", timeout, progress, ct).ConfigureAwait(false);
                await _engine.ClearStrictMissesAsync(torrentId, consumer, ct).ConfigureAwait(false);
            }

            var status = await _engine.GetStatusAsync(torrentId, ct).ConfigureAwait(false);
            return new ClipExportResult(
                request.OutputPath,
                plan.ActualKeyframeStart,
                request.Mode,
                prefetched,
                strictRetries,
                extraPieces,
                status.HaveCount,
                status.DownloadedBytes);
        }
        finally
        {
            try
            {
                await _engine.ReleaseWantedAsync(torrentId, consumer, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // The engine may already be gone; the original outcome matters more.
            }
        }
    }

    public async Task<ClipExportResult> ExecuteAsync(BatchJob job, Action<double, string> reportProgress, CancellationToken ct)
    {
        var info = await _engine.OpenTorrentAsync(job.Source, _cache.CacheRoot, ct: ct).ConfigureAwait(false);
        job.TorrentId = info.TorrentId;
        var request = new ClipExportRequest(info.TorrentId, job.FileIndex, job.Start, job.End, job.OutputPath, job.Mode);
        var progress = new InlineProgress(p =>
            reportProgress(p.PiecesNeeded > 0 ? 100.0 * p.PiecesHave / p.PiecesNeeded : 0, p.StatusMessage));
        return await ExportAsync(request, progress, ct).ConfigureAwait(false);
    }

    public Task DeleteCachedDataAsync(BatchJob job, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(job.TorrentId))
        {
            _cache.ClearEntry(job.TorrentId);
        }
        return Task.CompletedTask;
    }

    private static IEnumerable<int> PiecesOf(TorrentFileDto file, int pieceLength, ByteRange range)
    {
        var first = (file.Offset + range.Start) / pieceLength;
        var last = (file.Offset + range.End) / pieceLength;
        for (var p = first; p <= last; p++)
        {
            yield return (int)p;
        }
    }

    /// <summary>
    /// Waits until every piece is on disk. Only a stall fails: no new piece within the timeout.
    /// </summary>
    private async Task WaitForPiecesAsync(string torrentId, IReadOnlyCollection<int> pieces, string phase, TimeSpan timeout, IProgress<ClipExportProgress>? progress, CancellationToken ct)
    {
        var lastHave = -1;
        var lastChange = DateTime.UtcNow;
        while (true)
        {
            var status = await _engine.GetStatusAsync(torrentId, ct).ConfigureAwait(false);
            var have = pieces.Count(status.HavePieces.Contains);
            progress?.Report(new ClipExportProgress(phase, have, pieces.Count, status.DownloadRate, $"Downloading {phase} pieces {have}/{pieces.Count}"));
            if (have == pieces.Count)
            {
                return;
            }
            if (have > lastHave)
            {
                lastHave = have;
                lastChange = DateTime.UtcNow;
            }
            else if (DateTime.UtcNow - lastChange > timeout)
            {
                throw new TimeoutException($"No new piece arrived in {timeout.TotalSeconds:0} s ({have}/{pieces.Count} {phase} pieces).");
            }
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
    }

    private static List<string> BuildFfmpegArguments(ClipExportRequest request, TimeSpan keyframeStart, string url)
    {
        static string Seconds(TimeSpan t) => t.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);

        // Stream copy can only start on a keyframe; the re-encoding modes start at the exact time.
        var start = request.Mode == ClipExportMode.OriginalQualityCopy ? keyframeStart : request.Start;
        // The probe size keeps probing near the file's first MiB, which the probe-ends request
        // downloaded, but ffmpeg reads past the probe size to finish the frames it has begun, so it
        // may pass that MiB and miss like any other read. The input options stop reading at the clip's end instead
        // of running on to whatever comes next.
        var args = new List<string> { "-nostdin", "-hide_banner", "-loglevel", "error", "-y", "-probesize", "1000000", "-ss", Seconds(start), "-t", Seconds(request.End - start), "-i", url };
        args.AddRange(request.Mode switch
        {
            ClipExportMode.OriginalQualityCopy => new[] { "-c", "copy", "-avoid_negative_ts", "make_zero" },
            ClipExportMode.FrameAccurateReencode => new[] { "-c:v", "libx264", "-crf", "18", "-c:a", "aac" },
            // Editors want H.264/AAC at a constant frame rate, with the index at the front.
            _ => new[] { "-c:v", "libx264", "-pix_fmt", "yuv420p", "-fps_mode", "cfr", "-c:a", "aac", "-movflags", "+faststart", "-f", "mp4" },
        });
        args.Add(request.OutputPath);
        return args;
    }

    private static async Task<(int ExitCode, string StderrTail)> RunFfmpegAsync(string ffmpeg, List<string> args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffmpeg.");
        var tail = new Queue<string>();
        var readStderr = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                tail.Enqueue(line);
                if (tail.Count > StderrTailLines)
                {
                    tail.Dequeue();
                }
            }
        });
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch { /* already exited */ }
            throw;
        }
        await readStderr.ConfigureAwait(false);
        return (process.ExitCode, string.Join(" | ", tail));
    }

    /// <summary>Reports on the caller's thread, in order, unlike Progress which posts to a context.</summary>
    private sealed class InlineProgress(Action<ClipExportProgress> report) : IProgress<ClipExportProgress>
    {
        public void Report(ClipExportProgress value) => report(value);
    }
}
