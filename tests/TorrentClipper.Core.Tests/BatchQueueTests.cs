/*
 * Tests for the batch queue's JSON store and its processor, run against a scripted executor
 * instead of the engine. The store tests check that interrupted jobs come back pending, that an
 * unreadable file is moved aside, and that a failed rewrite leaves the file in place. The
 * processor tests cover completion, transient retries with backoff, cancel, pause and resume, and
 * deleting cached data once no open job shares a source. ScriptedExecutor numbers its calls across
 * all of a queue's jobs, so each test's Run delegate picks its behaviour by call number. Status
 * changes are awaited by polling with TestMedia.WaitUntil.
 */
using TorrentClipper.Core.Export;
using TorrentClipper.Core.Queue;

namespace TorrentClipper.Core.Tests;

public sealed class BatchQueueTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder, and the
    /// Single check on corrupt files sees only its own.
    /// </summary>
    private readonly string _file = Path.Combine(Directory.CreateTempSubdirectory("tc-queue-").FullName, "queue.json");

    private sealed class ScriptedExecutor : IBatchJobExecutor
    {
        /// <summary>
        /// Receives the job, its token and the 1-based call number from Interlocked.Increment. The
        /// default finishes at once, so the job completes.
        /// </summary>
        public Func<BatchJob, CancellationToken, int, Task> Run = (_, _, _) => Task.CompletedTask;
        public int Calls;
        public readonly List<string> Deleted = new();

        public async Task<ClipExportResult> ExecuteAsync(BatchJob job, Action<double, string> reportProgress, CancellationToken ct)
        {
            var call = Interlocked.Increment(ref Calls);
            // Reports 50% before running, so Completes_job_and_persists_it's expected 100 must
            // come from the processor when the job completes.
            reportProgress(50, "half");
            await Run(job, ct, call);
            return new ClipExportResult(job.OutputPath, job.Start, job.Mode, 1, 0, 0, 1, 100);
        }

        public Task DeleteCachedDataAsync(BatchJob job, CancellationToken ct)
        {
            lock (Deleted) Deleted.Add(job.Id);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Every job has the same clip fields; only the source varies, for the shared-source cache
    /// test.
    /// </summary>
    private static BatchJob Job(string source = "a.torrent") => new()
    {
        Source = source,
        Start = TimeSpan.FromSeconds(7),
        End = TimeSpan.FromSeconds(12),
        Mode = ClipExportMode.EditorReadyMp4,
        OutputPath = "out.mp4",
    };

    [Fact]
    public void Store_round_trips_and_recovers_interrupted_jobs()
    {
        var store = new BatchQueueStore(_file);
        var running = Job();
        running.Status = BatchJobStatus.Running;
        running.TorrentId = "abc";
        running.FileIndex = 2;
        running.AppendLog("hello");
        var retrying = Job();
        retrying.Status = BatchJobStatus.Retrying;
        retrying.NextRetryAtUtc = DateTimeOffset.UtcNow.AddMinutes(5);
        var paused = Job();
        paused.Status = BatchJobStatus.Paused;
        store.Save(new[] { running, retrying, paused });

        var loaded = new BatchQueueStore(_file).LoadAndRecover();

        // Running and Retrying both load as Pending, Paused stays Paused, and the pending job
        // loses its retry time.
        Assert.Equal(new[] { BatchJobStatus.Pending, BatchJobStatus.Pending, BatchJobStatus.Paused }, loaded.Select(j => j.Status));
        Assert.Null(loaded[1].NextRetryAtUtc);
        var first = loaded[0];
        // Checks the persisted fields in one assert; the 3 is MaxRetries' default, which the save
        // and load must keep.
        Assert.Equal((running.Id, "abc", 2, TimeSpan.FromSeconds(7), TimeSpan.FromSeconds(12), ClipExportMode.EditorReadyMp4, 3),
            (first.Id, first.TorrentId, first.FileIndex, first.Start, first.End, first.Mode, first.MaxRetries));
        Assert.Contains(first.Log, l => l.EndsWith("hello"));
        // The recovery was written back.
        Assert.Equal(BatchJobStatus.Pending, new BatchQueueStore(_file).LoadAndRecover()[0].Status);
    }

    [Fact]
    public void Corrupt_store_is_moved_aside()
    {
        File.WriteAllText(_file, "{ not json");

        Assert.Empty(new BatchQueueStore(_file).LoadAndRecover());
        Assert.False(File.Exists(_file));
        // The unreadable file is renamed with a queue.json.corrupt. prefix, so the next load
        // starts from an empty queue.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(_file)!, "queue.json.corrupt.*"));
    }

    [Fact]
    public void Failed_recovery_rewrite_keeps_the_good_file_and_its_jobs()
    {
        // The temp file beside a queue file with a name this long passes the file system's name limit.
        var file = Path.Combine(Path.GetDirectoryName(_file)!, "queue-" + new string('q', 220) + ".json");
        var running = Job();
        running.Status = BatchJobStatus.Running;
        // Written directly with File.WriteAllText, which needs no temp file, so the long-named
        // file exists for the store to load.
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new[] { running, Job() }));

        var loaded = new BatchQueueStore(file).LoadAndRecover();

        // Recovery still applies in memory even though writing it back fails.
        Assert.Equal(new[] { BatchJobStatus.Pending, BatchJobStatus.Pending }, loaded.Select(j => j.Status));
        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task Completes_job_and_persists_it()
    {
        var executor = new ScriptedExecutor();
        await using var queue = new BatchQueueProcessor(new BatchQueueStore(_file), executor);
        queue.Start();
        var job = queue.Enqueue(Job());

        await TestMedia.WaitUntil(() => job.Status == BatchJobStatus.Completed);

        Assert.Equal(100, job.ProgressPercent);
        Assert.Empty(executor.Deleted);
        Assert.Equal(BatchJobStatus.Completed, new BatchQueueStore(_file).LoadAndRecover().Single().Status);
    }

    [Fact]
    public async Task Transient_failure_retries_with_backoff_then_fails()
    {
        var executor = new ScriptedExecutor { Run = (_, _, _) => throw new TransientJobException("pieces late") };
        var delays = new List<int>();
        // The backoff delegate is given the retry number and returns 30 ms to keep the test fast.
        await using var queue = new BatchQueueProcessor(new BatchQueueStore(_file), executor,
            n => { lock (delays) delays.Add(n); return TimeSpan.FromMilliseconds(30); });
        queue.Start();
        var job = queue.Enqueue(Job());

        await TestMedia.WaitUntil(() => job.Status == BatchJobStatus.Failed);

        // One first run plus MaxRetries (3) retries makes 4 calls, with backoff asked for retries
        // 1, 2 and 3.
        Assert.Equal(4, executor.Calls);
        Assert.Equal(new[] { 1, 2, 3 }, delays);
        Assert.Equal("pieces late", job.LastError);
        Assert.True(queue.RetryJob(job.Id));
        // RetryJob starts a full new round: 4 more calls, 8 in all, before the job fails again.
        await TestMedia.WaitUntil(() => job.Status == BatchJobStatus.Failed && executor.Calls == 8);
    }

    [Fact]
    public async Task Cancel_pause_and_resume_reach_the_running_job()
    {
        // Calls 1 and 2 (the cancelled job and the paused job) block until their token is
        // cancelled; call 3, the paused job's rerun, completes.
        var executor = new ScriptedExecutor { Run = (_, ct, call) => call < 3 ? Task.Delay(Timeout.Infinite, ct) : Task.CompletedTask };
        await using var queue = new BatchQueueProcessor(new BatchQueueStore(_file), executor);
        queue.Start();
        var cancelled = queue.Enqueue(Job());
        await TestMedia.WaitUntil(() => cancelled.Status == BatchJobStatus.Running);

        Assert.True(queue.CancelJob(cancelled.Id));
        await TestMedia.WaitUntil(() => cancelled.StatusDetail == "Cancelled");
        Assert.Equal(BatchJobStatus.Cancelled, cancelled.Status);

        var paused = queue.Enqueue(Job());
        await TestMedia.WaitUntil(() => paused.Status == BatchJobStatus.Running);
        queue.PauseQueue();
        await TestMedia.WaitUntil(() => paused.Status == BatchJobStatus.Paused);
        queue.ResumeQueue();
        await TestMedia.WaitUntil(() => paused.Status == BatchJobStatus.Completed);
        // The cancelled job never reruns; the paused job runs once more after resume.
        Assert.Equal(3, executor.Calls);
    }

    [Fact]
    public async Task No_cancellation_leaves_a_job_running()
    {
        var executor = new ScriptedExecutor
        {
            Run = async (_, ct, call) =>
            {
                // The executor's own cancellation, such as a timeout.
                if (call == 1) throw new TaskCanceledException("timed out");
                // Call 2 waits 200 ms after cancellation before rethrowing, so ResumeQueue lands
                // while the pause is still being handled; call 3 returns at once.
                if (call > 2) return;
                try { await Task.Delay(Timeout.Infinite, ct); }
                catch (OperationCanceledException) { await Task.Delay(200); throw; }
            },
        };
        await using var queue = new BatchQueueProcessor(new BatchQueueStore(_file), executor);
        queue.Start();
        var timedOut = queue.Enqueue(Job());
        // A TaskCanceledException with the job's token not cancelled ends as Failed, not
        // Cancelled, and is not retried.
        await TestMedia.WaitUntil(() => timedOut.Status == BatchJobStatus.Failed);
        Assert.True(queue.RemoveJob(timedOut.Id));

        // Resumed before the paused job's cancellation is handled: it runs again.
        var resumed = queue.Enqueue(Job());
        await TestMedia.WaitUntil(() => resumed.Status == BatchJobStatus.Running);
        queue.PauseQueue();
        queue.ResumeQueue();
        await TestMedia.WaitUntil(() => resumed.Status == BatchJobStatus.Completed);
        // Three calls: the failure, the run ended by the pause, and the rerun after resume.
        Assert.Equal(3, executor.Calls);
    }

    [Fact]
    public async Task Cache_is_kept_while_another_open_job_shares_the_source()
    {
        var gate = new TaskCompletionSource();
        // Call 2, the second job, waits on the gate, keeping it open while the first finishes.
        var executor = new ScriptedExecutor { Run = (_, _, call) => call == 2 ? gate.Task : Task.CompletedTask };
        await using var queue = new BatchQueueProcessor(new BatchQueueStore(_file), executor);
        // Set before the jobs are enqueued and before Start, so both jobs run with deletion on.
        queue.DeleteCacheAfterExport = true;
        var first = queue.Enqueue(Job("magnet:?xt=urn:btih:AA"));
        // The sources differ only in letter case, and the test expects them to count as the same
        // source.
        var second = queue.Enqueue(Job("MAGNET:?xt=urn:btih:aa"));
        queue.Start();

        await TestMedia.WaitUntil(() => first.Status == BatchJobStatus.Completed && second.Status == BatchJobStatus.Running);
        Assert.Empty(executor.Deleted);
        gate.SetResult();
        await TestMedia.WaitUntil(() => executor.Deleted.Count == 1);
        // Cached data is deleted once, for the job that finished last.
        Assert.Equal(second.Id, executor.Deleted.Single());
    }
}
