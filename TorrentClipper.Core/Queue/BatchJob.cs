using TorrentClipper.Core.Export;

namespace TorrentClipper.Core.Queue;

/// <summary>
/// One persisted clip job. BatchQueueStore writes it as JSON under these member names, and the
/// processor mutates it under its state lock.
/// </summary>
public sealed class BatchJob
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>The .torrent path or magnet link the clip comes from.</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>The engine's id for the opened torrent; empty until the job first runs.</summary>
    public string TorrentId { get; set; } = string.Empty;
    public int FileIndex { get; set; }
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    public ClipExportMode Mode { get; set; } = ClipExportMode.OriginalQualityCopy;
    public string OutputPath { get; set; } = string.Empty;
    public bool DeleteCacheAfterExport { get; set; }

    public BatchJobStatus Status { get; set; } = BatchJobStatus.Pending;
    public string StatusDetail { get; set; } = string.Empty;
    public double ProgressPercent { get; set; }
    public int RetryCount { get; set; }
    public int MaxRetries { get; set; } = 3;
    public string LastError { get; set; } = string.Empty;
    public DateTimeOffset? NextRetryAtUtc { get; set; }
    public DateTimeOffset? CompletedAtUtc { get; set; }

    public List<string> Log { get; set; } = new();

    public void AppendLog(string message) => Log.Add($"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}] {message}");
}
