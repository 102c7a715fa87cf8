using TorrentClipper.Core.Export;

namespace TorrentClipper.Core.Queue;

/// <summary>
/// Executes one batch job, reporting progress and honoring cancellation.
/// </summary>
public interface IBatchJobExecutor
{
    /// <summary>
    /// Progress goes through the callback as a number plus a message; ct requests cancellation.
    /// </summary>
    Task<ClipExportResult> ExecuteAsync(BatchJob job, Action<double, string> reportProgress, CancellationToken ct);

    /// <summary>Best-effort cleanup of a job's downloaded/cached data.</summary>
    Task DeleteCachedDataAsync(BatchJob job, CancellationToken ct);
}
