using TorrentClipper.Core.Export;

namespace TorrentClipper.Core.Queue;

/// <summary>
/// Background batch processor. Processes queued jobs one at a
/// time while the UI stays responsive, persists state after every meaningful change so
/// the app can be closed and later reopened without losing the queue, and retries
/// transient failures with bounded, backed-off delays instead of aborting the batch.
///
/// <para>
/// All queue/state work happens under a single <c>_stateLock</c> held only long enough to
/// snapshot or mutate state — never across an await point.
/// </para>
/// </summary>
public sealed class BatchQueueProcessor : IAsyncDisposable
{
    private readonly BatchQueueStore _store;
    private readonly IBatchJobExecutor _executor;
    private readonly Func<int, TimeSpan> _backoffDelay;
    private readonly object _stateLock = new();
    /// <summary>
    /// Starts at zero, and every WakeWorker adds a count with no ceiling. Surplus wakes only cost
    /// extra loop passes that find nothing and wait again.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _shutdownCts = new();
    private readonly List<BatchJob> _jobs;

    private CancellationTokenSource? _activeJobCts;
    private string? _activeJobId;
    private bool _isPaused;
    private bool _deleteCacheAfterExport;
    private Task? _workerTask;
    private bool _disposed;

    public event Action? QueueChanged;
    public event Action<BatchJob>? JobCompleted;
    public event Action<int, int>? AllJobsFinished; // (completedCount, failedCount)

    public bool IsPaused
    {
        get { lock (_stateLock) { return _isPaused; } }
    }

    public bool DeleteCacheAfterExport
    {
        get { lock (_stateLock) { return _deleteCacheAfterExport; } }
        set { lock (_stateLock) { _deleteCacheAfterExport = value; } }
    }

    public BatchQueueProcessor(
        BatchQueueStore store,
        IBatchJobExecutor executor,
        Func<int, TimeSpan>? backoffDelay = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _backoffDelay = backoffDelay ?? DefaultBackoff;
        // Recovery runs before any worker exists. Jobs saved as Running or Retrying come back as
        // Pending.
        _jobs = _store.LoadAndRecover();
    }

    /// <summary>
    /// Exponential backoff: 15s, 30s, 60s, 120s, then capped at 300s.
    /// </summary>
    public static TimeSpan DefaultBackoff(int retryNumber) => retryNumber switch
    {
        <= 1 => TimeSpan.FromSeconds(15),
        2 => TimeSpan.FromSeconds(30),
        3 => TimeSpan.FromSeconds(60),
        4 => TimeSpan.FromSeconds(120),
        _ => TimeSpan.FromSeconds(300)
    };

    public IReadOnlyList<BatchJob> SnapshotJobs()
    {
        lock (_stateLock)
        {
            // Only the list is copied. The BatchJob objects are the same instances the worker
            // keeps mutating.
            return _jobs.ToList();
        }
    }

    /// <summary>
    /// Starts the background worker exactly once. The worker sleeps on a
    /// semaphore and only wakes when work might be available, so it does not burn the
    /// CPU at idle instead of spin-polling.
    /// </summary>
    public void Start()
    {
        lock (_stateLock)
        {
            if (_workerTask is not null)
            {
                return;
            }
            // Holding the lock means two racing Start calls can create only one worker.
            _workerTask = Task.Run(() => WorkerLoopAsync(_shutdownCts.Token));
        }
        // Wakes the worker so it picks up jobs recovered from disk at construction.
        WakeWorker();
    }

    /// <summary>
    /// Adds a new job to the end of the queue. The job is persisted
    /// immediately, before queue processing begins, so it survives a crash or restart.
    /// Returns the job for fluent use.
    /// </summary>
    public BatchJob Enqueue(BatchJob job)
    {
        ArgumentNullException.ThrowIfNull(job);

        lock (_stateLock)
        {
            // Any status the caller set on the job is overwritten. A queued job always starts as
            // Pending.
            job.Status = BatchJobStatus.Pending;
            job.StatusDetail = "Waiting in queue";
            job.AppendLog($"Queued clip {job.Start} -> {job.End} ({job.Mode}).");
            _jobs.Add(job);
            _store.Save(_jobs);
        }

        // Events are raised after the lock is released, so a slow handler doesn't hold up the
        // worker or other callers.
        QueueChanged?.Invoke();
        WakeWorker();
        return job;
    }

    /// <summary>
    /// Pauses the queue: stops starting new jobs and requests a
    /// soft cancel of the in-flight job so its state and cached pieces are preserved.
    /// </summary>
    public void PauseQueue()
    {
        CancellationTokenSource? active = null;
        lock (_stateLock)
        {
            if (_isPaused)
            {
                return;
            }
            // Pending jobs keep their status. The worker just stops picking jobs while this flag
            // is set, and the in-flight job turns Paused in its cancellation handler.
            _isPaused = true;
            // The token source is captured under the lock but cancelled outside it. Cancel runs
            // registered callbacks synchronously, and those must not run while _stateLock is held.
            active = _activeJobCts;
        }

        // The run may have finished and disposed this source between capture and Cancel.
        try { active?.Cancel(); } catch { /* already settled */ }
        QueueChanged?.Invoke();
    }

    public void ResumeQueue()
    {
        lock (_stateLock)
        {
            if (!_isPaused)
            {
                return;
            }
            _isPaused = false;
            foreach (var job in _jobs.Where(j => j.Status == BatchJobStatus.Paused))
            {
                job.Status = BatchJobStatus.Pending;
                job.StatusDetail = "Resumed — waiting in queue";
            }
            _store.Save(_jobs);
        }
        QueueChanged?.Invoke();
        WakeWorker();
    }

    /// <summary>
    /// Cancels one specific job. Only affects the targeted
    /// job; other pending jobs keep running.
    /// </summary>
    public bool CancelJob(string jobId)
    {
        CancellationTokenSource? activeCts = null;
        bool changed = false;
        BatchJob? job;

        lock (_stateLock)
        {
            job = _jobs.FirstOrDefault(j => j.Id == jobId);
            if (job is null)
            {
                return false;
            }

            switch (job.Status)
            {
                case BatchJobStatus.Pending:
                case BatchJobStatus.Retrying:
                // Jobs in any other status, or Running without being the active job, are left
                // alone and the method returns false.
                case BatchJobStatus.Paused:
                    job.Status = BatchJobStatus.Cancelled;
                    job.NextRetryAtUtc = null;
                    job.StatusDetail = "Cancelled";
                    job.AppendLog("Cancelled by user.");
                    _store.Save(_jobs);
                    changed = true;
                    break;
                case BatchJobStatus.Running when _activeJobId == jobId:
                    // Status is set to Cancelled before the token fires. RunSingleJobAsync then
                    // sees Cancelled and keeps it as the final state instead of treating it as a
                    // pause.
                    job.Status = BatchJobStatus.Cancelled;
                    job.StatusDetail = "Cancelling...";
                    job.AppendLog("Cancellation requested by user.");
                    _store.Save(_jobs);
                    activeCts = _activeJobCts;
                    changed = true;
                    break;
            }
        }

        try { activeCts?.Cancel(); } catch { /* already settled */ }
        if (changed)
        {
            QueueChanged?.Invoke();
        }
        return changed;
    }

    public bool RetryJob(string jobId)
    {
        bool changed = false;
        lock (_stateLock)
        {
            var job = _jobs.FirstOrDefault(j => j.Id == jobId);
            if (job is null)
            {
                return false;
            }
            if (job.Status is BatchJobStatus.Failed or BatchJobStatus.Cancelled)
            {
                job.Status = BatchJobStatus.Pending;
                // Resetting RetryCount gives the job its full retry budget again.
                job.RetryCount = 0;
                job.ProgressPercent = 0;
                job.LastError = string.Empty;
                job.NextRetryAtUtc = null;
                job.StatusDetail = "Waiting in queue";
                job.AppendLog("Re-queued for retry.");
                _store.Save(_jobs);
                changed = true;
            }
        }
        if (changed)
        {
            QueueChanged?.Invoke();
            WakeWorker();
        }
        return changed;
    }

    /// <summary>
    /// Removes a finished (or pending/cancelled) job from the queue. Running jobs must be
    /// cancelled first so their cached pieces stay consistent.
    /// </summary>
    public bool RemoveJob(string jobId)
    {
        bool removed = false;
        lock (_stateLock)
        {
            var job = _jobs.FirstOrDefault(j => j.Id == jobId);
            // Returns false both for an unknown id and for a Running job.
            if (job is not null && job.Status != BatchJobStatus.Running)
            {
                _jobs.Remove(job);
                _store.Save(_jobs);
                removed = true;
            }
        }
        if (removed)
        {
            QueueChanged?.Invoke();
        }
        return removed;
    }

    public int ClearFinished()
    {
        int removed;
        lock (_stateLock)
        {
            // Pending, Retrying, Paused and Running jobs are kept. Nothing is written when no job
            // matched.
            removed = _jobs.RemoveAll(j => j.Status is BatchJobStatus.Completed or BatchJobStatus.Failed or BatchJobStatus.Cancelled);
            if (removed > 0)
            {
                _store.Save(_jobs);
            }
        }
        if (removed > 0)
        {
            QueueChanged?.Invoke();
        }
        return removed;
    }

    private void WakeWorker()
    {
        // DisposeAsync disposes the semaphore, and public calls can still arrive afterwards.
        try { _signal.Release(); } catch (ObjectDisposedException) { /* shutting down */ }
    }

    private async Task WorkerLoopAsync(CancellationToken shutdownCt)
    {
        // Only announce queue-empty once we have actually processed something since the
        // last wake. A spurious/startup wake on an already-empty
        // queue must stay silent, otherwise the Start message is immediately
        // overwritten by a misleading "queue empty" status line.
        bool hadWorkSinceLastIdle = false;

        while (!shutdownCt.IsCancellationRequested)
        {
            BatchJob? jobToRun = null;
            TimeSpan? waitUntilNextRetry = null;
            bool wasPaused;

            lock (_stateLock)
            {
                wasPaused = _isPaused;
                if (!_isPaused)
                {
                    var now = DateTimeOffset.UtcNow;
                    // Jobs are scanned in list order, so the earliest ready job runs first. A
                    // Retrying job with no due time counts as ready.
                    jobToRun = _jobs.FirstOrDefault(j =>
                        j.Status == BatchJobStatus.Pending
                        || (j.Status == BatchJobStatus.Retrying && (!j.NextRetryAtUtc.HasValue || j.NextRetryAtUtc.Value <= now)));

                    if (jobToRun is null)
                    {
                        // Nothing ready — compute how long until a retrying job is due so
                        // the worker can still be woken even without an explicit signal.
                        var nextDue = _jobs
                            .Where(j => j.Status == BatchJobStatus.Retrying && j.NextRetryAtUtc.HasValue)
                            .Select(j => j.NextRetryAtUtc!.Value - now)
                            .OrderBy(d => d)
                            .FirstOrDefault();

                        if (nextDue > TimeSpan.Zero)
                        {
                            waitUntilNextRetry = nextDue;
                        }
                    }
                }
            }

            if (jobToRun is null)
            {
                // Fires only when not paused, no retry is pending, and at least one job ran since
                // the last idle. The counts cover every Completed or Failed job still in the list,
                // not just this round.
                if (!wasPaused && waitUntilNextRetry is null && hadWorkSinceLastIdle)
                {
                    hadWorkSinceLastIdle = false;
                    int completed;
                    int failed;
                    lock (_stateLock)
                    {
                        completed = _jobs.Count(j => j.Status == BatchJobStatus.Completed);
                        failed = _jobs.Count(j => j.Status == BatchJobStatus.Failed);
                    }
                    AllJobsFinished?.Invoke(completed, failed);
                }

                try
                {
                    if (waitUntilNextRetry is { } delay)
                    {
                        // A timeout returns false rather than throwing. Either outcome loops back
                        // and rescans.
                        await _signal.WaitAsync(delay, shutdownCt).ConfigureAwait(false);
                    }
                    else
                    {
                        await _signal.WaitAsync(shutdownCt).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                continue;
            }

            hadWorkSinceLastIdle = true;
            await RunSingleJobAsync(jobToRun, shutdownCt).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs one job through to completion, failure, retry scheduling, or user
    /// cancellation, writing every state transition through to disk.
    /// </summary>
    private async Task RunSingleJobAsync(BatchJob job, CancellationToken shutdownCt)
    {
        // Linking to shutdown makes app exit cancel the job too. The catch order below relies on
        // that to tell exit apart from a user cancel.
        var jobCts = CancellationTokenSource.CreateLinkedTokenSource(shutdownCt);
        try
        {
            lock (_stateLock)
            {
                // The lock was released after this job was picked, so CancelJob may have marked it
                // Cancelled in between.
                if (job.Status is BatchJobStatus.Completed or BatchJobStatus.Cancelled)
                {
                    return;
                }
                // Publishing the source lets PauseQueue and CancelJob reach the in-flight job.
                _activeJobCts = jobCts;
                _activeJobId = job.Id;
                job.Status = BatchJobStatus.Running;
                job.NextRetryAtUtc = null;
                job.StatusDetail = "Starting clip export...";
                job.AppendLog("Started processing.");
                _store.Save(_jobs);
            }
            QueueChanged?.Invoke();

            try
            {
                var result = await _executor.ExecuteAsync(
                    job,
                    (pct, detail) =>
                    {
                        lock (_stateLock)
                        {
                            // Clamped so an executor reporting outside 0–100 can't put an invalid
                            // percentage into saved state.
                            job.ProgressPercent = Math.Clamp(pct, 0, 100);
                            job.StatusDetail = detail;
                        }
                        QueueChanged?.Invoke();
                    },
                    jobCts.Token).ConfigureAwait(false);

                bool shouldDeleteCache;
                lock (_stateLock)
                {
                    job.Status = BatchJobStatus.Completed;
                    job.ProgressPercent = 100;
                    job.CompletedAtUtc = DateTimeOffset.UtcNow;
                    job.LastError = string.Empty;
                    job.StatusDetail = $"Saved · {result.TotalPiecesOnDisk} pieces on disk";
                    job.AppendLog($"Completed: {result.OutputPath} ({result.TotalDownloadedBytes:N0} bytes downloaded).");

                    // Cache deletion is skipped while another unfinished job uses the same Source
                    // (compared case-insensitively), because that job may still resume from the
                    // cached pieces.
                    bool sharedSourceStillActive = _jobs.Any(other =>
                        other.Id != job.Id
                        && string.Equals(other.Source, job.Source, StringComparison.OrdinalIgnoreCase)
                        && other.Status is BatchJobStatus.Pending or BatchJobStatus.Running or BatchJobStatus.Retrying or BatchJobStatus.Paused);

                    shouldDeleteCache = (job.DeleteCacheAfterExport || _deleteCacheAfterExport) && !sharedSourceStillActive;
                    // Completed is saved before cleanup starts, so a crash or error during
                    // deletion still leaves the export recorded.
                    _store.Save(_jobs);
                }
                if (shouldDeleteCache)
                {
                    try
                    {
                        // Passes the shutdown token, not the job token. A user cancel arriving now
                        // can no longer affect a finished job.
                        await _executor.DeleteCachedDataAsync(job, shutdownCt).ConfigureAwait(false);
                        lock (_stateLock)
                        {
                            job.AppendLog("Deleted cached torrent pieces after export.");
                            _store.Save(_jobs);
                        }
                    }
                    catch
                    {
                        // Cleanup failure must not undo a successful export.
                    }
                }
                QueueChanged?.Invoke();
                JobCompleted?.Invoke(job);
            }
            // A job the user cancelled before the exit goes on to the handler below and stays
            // Cancelled. CancelJob sets that status before it cancels the token.
            catch (OperationCanceledException) when (shutdownCt.IsCancellationRequested && job.Status != BatchJobStatus.Cancelled)
            {
                // App is exiting — stop cleanly without marking user cancellation.
                lock (_stateLock)
                {
                    // Reset to Pending, not Cancelled, so the job runs again after the next start.
                    job.Status = BatchJobStatus.Pending;
                    job.StatusDetail = "Interrupted by app exit — will resume";
                    job.AppendLog("Paused on app shutdown; will resume from cache.");
                    _store.Save(_jobs);
                }
                QueueChanged?.Invoke();
            }
            catch (OperationCanceledException) when (jobCts.IsCancellationRequested)
            {
                lock (_stateLock)
                {
                    // A cancellation the executor raised itself, such as a timeout, is not this
                    // one: it fails the job below.
                    if (job.Status == BatchJobStatus.Cancelled)
                    {
                        // User cancel already marked final state and saved.
                        job.StatusDetail = "Cancelled";
                        job.AppendLog("Job cancelled.");
                    }
                    else if (_isPaused)
                    {
                        job.Status = BatchJobStatus.Paused;
                        job.StatusDetail = "Paused — cached pieces kept";
                        job.AppendLog("Paused by user; cached pieces retained.");
                    }
                    else
                    {
                        // Paused and resumed before this ran: the job waits in the queue again.
                        job.Status = BatchJobStatus.Pending;
                        job.StatusDetail = "Resumed — waiting in queue";
                    }
                    _store.Save(_jobs);
                }
                QueueChanged?.Invoke();
            }
            catch (Exception ex) when (ex is TransientJobException or TimeoutException or IOException)
            {
                lock (_stateLock)
                {
                    // Incremented before the comparison. With MaxRetries 3, failures 1–3 are
                    // retried after 15s, 30s and 60s, and failure 4 marks the job Failed, for 4
                    // executions in all.
                    job.RetryCount++;
                    job.LastError = ex.Message;
                    if (job.RetryCount <= job.MaxRetries)
                    {
                        var delay = _backoffDelay(job.RetryCount);
                        job.Status = BatchJobStatus.Retrying;
                        job.NextRetryAtUtc = DateTimeOffset.UtcNow + delay;
                        job.StatusDetail = $"Retry {job.RetryCount}/{job.MaxRetries} in {delay.TotalSeconds:0}s: {ex.Message}";
                        job.AppendLog($"Transient failure ({ex.Message}); retry {job.RetryCount}/{job.MaxRetries} scheduled in {delay.TotalSeconds:0}s.");
                    }
                    else
                    {
                        job.Status = BatchJobStatus.Failed;
                        job.StatusDetail = $"Failed after {job.MaxRetries} retries: {ex.Message}";
                        job.AppendLog($"Failed permanently after {job.MaxRetries} retries: {ex.Message}");
                    }
                    _store.Save(_jobs);
                }
                QueueChanged?.Invoke();
            }
            catch (Exception ex)
            {
                // Per-job failures must not kill the queue or lose the batch.
                lock (_stateLock)
                {
                    job.Status = BatchJobStatus.Failed;
                    job.LastError = ex.Message;
                    job.StatusDetail = $"Failed: {ex.Message}";
                    job.AppendLog($"Failed: {ex.Message}");
                    _store.Save(_jobs);
                }
                QueueChanged?.Invoke();
            }
            finally
            {
                lock (_stateLock)
                {
                    // Clears the slot only if it still holds this run's source. It is cleared
                    // before jobCts is disposed below, so later Pause or Cancel calls never
                    // capture a disposed source.
                    if (ReferenceEquals(_activeJobCts, jobCts))
                    {
                        _activeJobCts = null;
                        _activeJobId = null;
                    }
                }
            }
        }
        finally
        {
            jobCts.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Cancelling shutdown ends both the wait and the running job.
        _shutdownCts.Cancel();
        WakeWorker();

        if (_workerTask is not null)
        {
            try
            {
                // Awaiting the worker lets the in-flight job save its "will resume" state before
                // the semaphore and token source are disposed.
                await _workerTask.ConfigureAwait(false);
            }
            catch
            {
                // Shutdown errors are already handled per job; don't propagate on dispose.
            }
        }

        _shutdownCts.Dispose();
        _signal.Dispose();
    }
}
