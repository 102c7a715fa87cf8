using System.Text.Json;

namespace TorrentClipper.Core.Queue;

/// <summary>
/// Durable JSON persistence for the batch queue. Every
/// state transition is written through to disk with a write-to-temp-then-rename step so a
/// crash or kill mid-write cannot leave a truncated queue file behind.
/// </summary>
public sealed class BatchQueueStore
{
    /// <summary>
    /// Case-insensitive names let files whose property casing differs from the C# names still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _filePath;
    private readonly object _fileLock = new();

    public string FilePath => _filePath;

    public BatchQueueStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Queue file path cannot be empty.", nameof(filePath));
        }
        // Resolved once, so a later change of working directory can't redirect saves.
        _filePath = Path.GetFullPath(filePath);
    }

    /// <summary>
    /// Loads the saved queue, recovering from a crash gracefully:
    /// jobs that were left mid-processing are reset to <see cref="BatchJobStatus.Pending"/>
    /// instead of being lost or stuck forever.
    /// </summary>
    public List<BatchJob> LoadAndRecover()
    {
        lock (_fileLock)
        {
            if (!File.Exists(_filePath))
            {
                return new List<BatchJob>();
            }

            try
            {
                string json = File.ReadAllText(_filePath);
                // A file holding the JSON literal null loads as an empty queue.
                var jobs = JsonSerializer.Deserialize<List<BatchJob>>(json, JsonOptions) ?? new List<BatchJob>();

                bool anyAlteredForRecovery = false;
                foreach (var job in jobs)
                {
                    // Only Running and Retrying are recovered. RetryCount is kept, but the pending
                    // backoff is dropped so the job runs right away.
                    if (job.Status is BatchJobStatus.Running or BatchJobStatus.Retrying)
                    {
                        job.Status = BatchJobStatus.Pending;
                        job.NextRetryAtUtc = null;
                        job.StatusDetail = "Resuming after restart (using cached pieces)";
                        job.AppendLog("Recovered after application restart — will resume from cached pieces.");
                        anyAlteredForRecovery = true;
                    }
                }

                if (anyAlteredForRecovery)
                {
                    // Rewriting keeps the file in step with the recovered in-memory state. A failed
                    // rewrite is no corruption: the good file stays, and the next save writes it.
                    try { SaveInternal(jobs); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                return jobs;
            }
            catch
            {
                // A corrupt or unreadable queue file must not strand the user forever.
                // Move the bad file aside and start fresh rather than throwing at startup.
                try
                {
                    string backupPath = $"{_filePath}.corrupt.{DateTime.UtcNow:yyyyMMddHHmmss}";
                    // The backup name has one-second resolution, and overwrite replaces an earlier
                    // backup from the same second.
                    File.Move(_filePath, backupPath, overwrite: true);
                }
                catch
                {
                    // If even that fails there is nothing further we can do safely.
                }
                return new List<BatchJob>();
            }
        }
    }

    public void Save(IReadOnlyList<BatchJob> jobs)
    {
        lock (_fileLock)
        {
            SaveInternal(jobs);
        }
    }

    private void SaveInternal(IReadOnlyList<BatchJob> jobs)
    {
        string? dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Unique per process and call, and placed beside the target so the move stays a rename
        // within one directory.
        string tempPath = $"{_filePath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            string json = JsonSerializer.Serialize(jobs, JsonOptions);
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _filePath, overwrite: true);
        }
        finally
        {
            // The temp file still exists here only if writing or moving failed. That exception
            // still reaches the caller.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { /* safe to leak a stray temp file */ }
            }
        }
    }
}
