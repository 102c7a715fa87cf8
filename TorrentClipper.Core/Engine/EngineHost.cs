/*
 * Starts a Python engine as a child process running the tvs_engine module, adds it to a
 * Win32JobObject, and talks to it by line-delimited JSON over its standard input and output. Each
 * request gets a numeric id and a pending completion; a background reader matches each reply line
 * to its completion by id, and also picks up the one-time ready event that ends startup. A second
 * reader keeps a short tail of stderr, which is added to the error raised when stdout closes.
 * Instances come only from StartAsync; DisposeAsync asks the engine to shut down, kills it if
 * needed, and stops the readers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorrentClipper.Core.Engine;

public sealed class EngineHost : IAsyncDisposable
{
    /// <summary>
    /// Empty until StartAsync copies it from the ready event; BuildStreamUrl uses it as the base of
    /// every stream URL.
    /// </summary>
    public string RangeServerUrl { get; private set; } = string.Empty;
    public string ListenInterface { get; private set; } = string.Empty;
    public int ListenPort { get; private set; }
    public int ProcessId => _process.Id;

    /// <summary>
    /// Upper bound on how many recent stderr lines are kept for error messages.
    /// </summary>
    private const int MaxStderrLines = 50;

    private readonly Process _process;
    private readonly Win32JobObject _job;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Entries leave this map when a reply arrives, when the caller's write or wait fails, or when
    /// the stdout reader ends and fails them all.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly ConcurrentQueue<string> _stderrRing = new();

    private readonly CancellationTokenSource _readerCts = new();
    /// <summary>
    /// Continuations run asynchronously so that code awaiting startup does not run inline on the
    /// stdout reader and hold up the reading of lines.
    /// </summary>
    private readonly TaskCompletionSource<EngineReadyEvent> _readyTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task _stdoutTask;
    private readonly Task _stderrTask;

    /// <summary>
    /// Advanced with Interlocked, so the first request id is 1 and ids stay unique across
    /// concurrent callers.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Set from 0 to 1 once by Interlocked.Exchange in DisposeAsync; CallRawAsync reads it to
    /// reject new work.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Both readers start here, before StartAsync awaits anything, so the ready line is read no
    /// matter how quickly the engine prints it.
    /// </summary>
    private EngineHost(Process process, Win32JobObject job)
    {
        _process = process;
        _job = job;
        _stdoutTask = Task.Run(ReadStdoutLoopAsync);
        _stderrTask = Task.Run(ReadStderrLoopAsync);
    }

    public static async Task<EngineHost> StartAsync(
        string pythonExePath,
        bool isolated = false,
        int port = 51413,
        string? logFile = null,
        bool seedingEnabled = false,
        CancellationToken ct = default)
    {
        if (!File.Exists(pythonExePath))
            throw new FileNotFoundException($"Embedded Python executable not found: {pythonExePath}", pythonExePath);

        var psi = new ProcessStartInfo
        {
            FileName = pythonExePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding  = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding  = Encoding.UTF8,
        };
        // Python's -u turns off output buffering, so each JSON line reaches the stdout reader as
        // soon as it is printed.
        psi.ArgumentList.Add("-u");
        psi.ArgumentList.Add("-m");
        psi.ArgumentList.Add("tvs_engine");
        if (isolated)
            psi.ArgumentList.Add("--isolated");
        // The port is passed only when it differs from 51413; for example port 6881 adds "--port
        // 6881", while 51413 adds nothing.
        if (port != 51413) {
            psi.ArgumentList.Add("--port");
            psi.ArgumentList.Add(port.ToString());
        }
        if (!string.IsNullOrWhiteSpace(logFile)) {
            psi.ArgumentList.Add("--log-file");
            psi.ArgumentList.Add(logFile);
        }
        if (seedingEnabled)
            psi.ArgumentList.Add("--seeding");

        var job = new Win32JobObject();
        Process? proc = null;
        EngineHost? host = null;
        try {
            proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start engine sidecar process.");
            // The process joins the job straight after it starts, before any other step that could
            // throw.
            job.AssignProcess(proc);

            host = new EngineHost(proc, job);

            // Startup waits at most 15 seconds, or less if the caller's token is cancelled first.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

            // If stdout closes or a line fails to parse before the ready event, the reader faults
            // this task, so startup fails early with that error instead of waiting out the
            // timeout.
            var readyEvent = await host._readyTcs.Task.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
            host.RangeServerUrl = readyEvent.RangeServerUrl;
            host.ListenPort = readyEvent.ListenPort;
            host.ListenInterface = readyEvent.ListenInterface;

            return host;
        }
        catch {
            // Once the host exists, its DisposeAsync owns the process and the job; before that,
            // both are cleaned up here by hand. The bare throw keeps the original exception.
            if (host != null) {
                await host.DisposeAsync().ConfigureAwait(false);
            }
            else {
                if (proc != null) {
                    try { if (!proc.HasExited) proc.Kill(true); } catch {}
                    proc.Dispose();
                }
                job.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Returns an empty string when no stderr was seen, so callers can always append the result.
    /// </summary>
    private string FormatStderrTail()
    {
        var lines = _stderrRing.ToArray();
        return lines.Length > 0 ? $" Stderr: {string.Join(" | ", lines)}" : string.Empty;
    }

    private async Task ReadStderrLoopAsync()
    {
        try {
            while (!_readerCts.IsCancellationRequested) {
                var line = await _process.StandardError.ReadLineAsync(_readerCts.Token).ConfigureAwait(false);
                if (line == null) break;

                // Lines are added first and the oldest dropped after; for example the 51st line
                // makes the count 51 and the first line is removed.
                _stderrRing.Enqueue(line);
                while (_stderrRing.Count > MaxStderrLines)
                    _stderrRing.TryDequeue(out _);
            }
        }
        catch (OperationCanceledException) { }
        catch {}
    }

    private async Task ReadStdoutLoopAsync()
    {
        try {
            while (!_readerCts.IsCancellationRequested) {
                var line = await _process.StandardOutput.ReadLineAsync(_readerCts.Token).ConfigureAwait(false);
                if (line == null) break;
                // Blank lines are skipped; any other line that is not valid JSON throws and ends
                // the loop through the general catch.
                if (string.IsNullOrWhiteSpace(line)) continue;

                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;

                // The ready line is told apart by its "event" property; it never completes a
                // pending request.
                if (root.TryGetProperty("event", out var eventProp) && eventProp.GetString() == "ready") {
                    var readyEvent = JsonSerializer.Deserialize<EngineReadyEvent>(root);
                    if (readyEvent != null)
                        _readyTcs.TrySetResult(readyEvent);
                    continue;
                }

                // A reply whose id is no longer pending, such as one for a cancelled wait or for
                // the shutdown request, is dropped silently.
                if (root.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.Number) {
                    var id = idProp.GetInt32();
                    if (_pending.TryRemove(id, out var tcs)) {
                        // An "error" property wins over "result"; without a "message" the text
                        // becomes "RPC error".
                        if (root.TryGetProperty("error", out var errProp)) {
                            var msg = errProp.TryGetProperty("message", out var m) ? m.GetString() : "RPC error";
                            tcs.TrySetException(new InvalidOperationException(msg));
                        } else if (root.TryGetProperty("result", out var resProp)) {
                            // The element is cloned because the parsed document is disposed at the
                            // end of each loop pass.
                            tcs.TrySetResult(resProp.Clone());
                        } else {
                            // A reply with neither property completes with a default JsonElement
                            // whose ValueKind is Undefined.
                            tcs.TrySetResult(default);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) {
            // The real parse or read error goes to startup first, so the finally block's try-set
            // is ignored for it; pending calls still get the generic closed-stdout error.
            _readyTcs.TrySetException(ex);
            return;
        }
        finally {
            // Runs on every exit path, including cancellation during disposal, so no caller is
            // left waiting on a reply that can no longer arrive.
            var ex = new InvalidOperationException("Engine sidecar stdout closed." + FormatStderrTail());
            _readyTcs.TrySetException(ex);
            // Removing entries while enumerating is allowed on ConcurrentDictionary; TryRemove
            // stops a completion from being failed twice.
            foreach (var kv in _pending) {
                if (_pending.TryRemove(kv.Key, out var tcs))
                    tcs.TrySetException(ex);
            }
        }
    }

    public async Task<JsonElement> CallRawAsync(string method, object? parameters = null, CancellationToken ct = default)
    {
        // Disposal is checked here and again under the write lock, because DisposeAsync may start
        // between the two points.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is added before writing, so even a very fast reply finds its completion.
        _pending[id] = tcs;

        // Missing parameters are sent as an empty object; the anonymous type's member names become
        // the JSON keys id, method and params.
        var req = new { id, method, @params = parameters ?? new { } };
        var payload = JsonSerializer.Serialize(req);

        // The lock keeps lines from concurrent callers, and the shutdown line in DisposeAsync,
        // from mixing on stdin.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            await _process.StandardInput.WriteLineAsync(payload.AsMemory(), ct).ConfigureAwait(false);
            await _process.StandardInput.FlushAsync(ct).ConfigureAwait(false);
        }
        catch {
            // A request that failed to send can never be answered, so its entry is removed here.
            _pending.TryRemove(id, out _);
            throw;
        }
        finally {
            _writeLock.Release();
        }

        try {
            // Cancelling only stops this wait; the request has already been sent, and a later
            // reply is dropped because the entry is removed.
            return await tcs.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        catch {
            _pending.TryRemove(id, out _);
            throw;
        }
    }

    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        var res = await CallRawAsync("ping", null, ct).ConfigureAwait(false);
        // Returns false when the result has no "pong" property.
        return res.TryGetProperty("pong", out var p) && p.GetBoolean();
    }

    public async Task<TorrentInfoDto> OpenTorrentAsync(string source, string saveDir, string? torrentId = null, CancellationToken ct = default)
    {
        var res = await CallRawAsync("open_torrent", new { source, save_dir = saveDir, torrent_id = torrentId }, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<TorrentInfoDto>(res) ?? throw new InvalidOperationException("Invalid open_torrent response.");
    }

    public async Task<TorrentInfoDto> DescribeTorrentAsync(string torrentId, CancellationToken ct = default)
    {
        var res = await CallRawAsync("describe_torrent", new { torrent_id = torrentId }, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<TorrentInfoDto>(res) ?? throw new InvalidOperationException("Invalid describe_torrent response.");
    }

    public async Task<IReadOnlyList<int>> RequestProbeEndsAsync(string torrentId, int fileIndex = 0, string consumerId = "probe_init", CancellationToken ct = default)
    {
        var res = await CallRawAsync("request_probe_ends", new { torrent_id = torrentId, file_index = fileIndex, consumer_id = consumerId }, ct).ConfigureAwait(false);
        // A missing or non-array "pieces" value gives an empty list instead of an error.
        if (res.TryGetProperty("pieces", out var p) && p.ValueKind == JsonValueKind.Array)
            return p.EnumerateArray().Select(e => e.GetInt32()).ToArray();
        return Array.Empty<int>();
    }

    public async Task<EngineDiagnosticsDto> GetDiagnosticsAsync(CancellationToken ct = default)
    {
        var res = await CallRawAsync("get_diagnostics", null, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<EngineDiagnosticsDto>(res) ?? throw new InvalidOperationException("Invalid get_diagnostics response.");
    }

    public async Task ConnectPeerAsync(string torrentId, string host, int port, CancellationToken ct = default)
    {
        await CallRawAsync("connect_peer", new { torrent_id = torrentId, host, port }, ct).ConfigureAwait(false);
    }

    public async Task<TorrentStatusDto> GetStatusAsync(string torrentId, CancellationToken ct = default)
    {
        var res = await CallRawAsync("get_status", new { torrent_id = torrentId }, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<TorrentStatusDto>(res) ?? throw new InvalidOperationException("Invalid get_status response.");
    }

    /// <summary>
    /// The pieces are copied to arrays before sending; a null orderedPieces is sent as an empty
    /// array.
    /// </summary>
    public async Task SetWantedAsync(string torrentId, string consumerId, string mode, IEnumerable<int> pieces, IEnumerable<int>? orderedPieces = null, CancellationToken ct = default)
    {
        await CallRawAsync("set_wanted", new
        {
            torrent_id = torrentId,
            consumer_id = consumerId,
            mode,
            pieces = pieces.ToArray(),
            ordered_pieces = orderedPieces?.ToArray() ?? Array.Empty<int>()
        }, ct).ConfigureAwait(false);
    }

    public async Task ReleaseWantedAsync(string torrentId, string consumerId, CancellationToken ct = default)
    {
        await CallRawAsync("release_wanted", new { torrent_id = torrentId, consumer_id = consumerId }, ct).ConfigureAwait(false);
    }

    public async Task BoostTorrentAsync(string torrentId, CancellationToken ct = default)
    {
        await CallRawAsync("boost_torrent", new { torrent_id = torrentId }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A null consumerId is sent as JSON null.
    /// </summary>
    public async Task<IReadOnlyList<int>> GetStrictMissesAsync(string torrentId, string? consumerId = null, CancellationToken ct = default)
    {
        var res = await CallRawAsync("get_strict_misses", new { torrent_id = torrentId, consumer_id = consumerId }, ct).ConfigureAwait(false);
        if (res.TryGetProperty("pieces", out var p) && p.ValueKind == JsonValueKind.Array)
            return p.EnumerateArray().Select(e => e.GetInt32()).ToArray();
        return Array.Empty<int>();
    }

    public async Task ClearStrictMissesAsync(string torrentId, string? consumerId = null, CancellationToken ct = default)
    {
        await CallRawAsync("clear_strict_misses", new { torrent_id = torrentId, consumer_id = consumerId }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the string only, with no call to the engine; for example torrentId "a b", fileIndex
    /// 2, strict true and offset 100 give RangeServerUrl + "/strict/a%20b/2?offset=100". An empty
    /// mode or consumer and an offset of 0 or less are left out.
    /// </summary>
    public string BuildStreamUrl(string torrentId, int fileIndex, bool strict = false, string? mode = null, string? consumer = null, long offset = 0)
    {
        var pathMode = strict ? "strict" : "stream";
        var baseUrl = $"{RangeServerUrl}/{pathMode}/{Uri.EscapeDataString(torrentId)}/{fileIndex}";
        
        var query = new List<string>();
        if (!string.IsNullOrEmpty(mode)) query.Add("mode=" + Uri.EscapeDataString(mode));
        if (!string.IsNullOrEmpty(consumer)) query.Add("consumer=" + Uri.EscapeDataString(consumer));
        if (offset > 0) query.Add($"offset={offset}");
        
        return query.Count > 0 ? baseUrl + "?" + string.Join("&", query) : baseUrl;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does any work; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        try {
            if (!_process.HasExited) {
                // One two-second budget covers the lock wait, the write and the wait for exit
                // together.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                bool lockTaken = false;
                try {
                    await _writeLock.WaitAsync(cts.Token).ConfigureAwait(false);
                    lockTaken = true;
                    // The shutdown id is never added to _pending, so nothing waits for its reply.
                    var req = new { id = Interlocked.Increment(ref _nextId), method = "shutdown", @params = new { } };
                    var payload = JsonSerializer.Serialize(req);
                    await _process.StandardInput.WriteLineAsync(payload.AsMemory(), cts.Token).ConfigureAwait(false);
                    await _process.StandardInput.FlushAsync(cts.Token).ConfigureAwait(false);
                    // Closing stdin after the shutdown line gives the engine end of input as well.
                    _process.StandardInput.Close();
                } catch {
                } finally {
                    if (lockTaken) _writeLock.Release();
                }

                try {
                    await _process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                } catch {}
            }
        }
        finally {
            // If the engine is still running after the graceful steps, its whole process tree is
            // killed, with up to two seconds to exit.
            if (!_process.HasExited) {
                try { _process.Kill(true); } catch {}
                try { _process.WaitForExit(2000); } catch {}
            }

            // The readers are cancelled only after the process is gone and are awaited before
            // anything is disposed, so neither touches a disposed stream or lock.
            _readerCts.Cancel();
            try {
                await Task.WhenAll(_stdoutTask, _stderrTask).ConfigureAwait(false);
            } catch {}
            
            _readerCts.Dispose();
            _writeLock.Dispose();
            _process.Dispose();
            _job.Dispose();
        }
    }
}

/// <summary>
/// Filled from the engine's ready line; StartAsync copies the URL, port and interface onto the
/// host.
/// </summary>
public sealed record EngineReadyEvent(
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("range_server_url")] string RangeServerUrl,
    [property: JsonPropertyName("listen_port")] int ListenPort,
    [property: JsonPropertyName("listen_interface")] string ListenInterface,
    [property: JsonPropertyName("pid")] int Pid
);

/// <summary>
/// Matches the JSON keys of one file entry in an engine reply.
/// </summary>
public sealed record TorrentFileDto(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("offset")] long Offset,
    [property: JsonPropertyName("first_piece")] int FirstPiece,
    [property: JsonPropertyName("last_piece")] int LastPiece
);
