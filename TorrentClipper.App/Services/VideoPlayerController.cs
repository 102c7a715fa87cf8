/*
 * Wraps one LibVLC media player that plays an HTTP stream URL and reports position, play state,
 * buffering, audio tracks, end and errors as events. It also offers seek, restart, stop and
 * disposal, which are serialised by a one-slot semaphore and run their native calls on thread-pool
 * tasks. Volume, mute, track and snapshot calls skip that lock. A virtual offset lets a stream
 * that starts mid-timeline report timeline positions: PlayFromAsync sets it, TimeChanged adds it,
 * and in-place seeking is refused while it is nonzero. A disposed flag, checked before and after
 * each wait, keeps later calls away from freed native objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace TorrentClipper.App.Services;

/// <summary>
/// List controls without a template display Name, because ToString returns it.
/// </summary>
public sealed record AudioTrackItem(int Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// Streaming video player controller wrapping LibVLC for fluid, immediate playback from HTTP real-time torrent streams.
/// </summary>
public sealed class VideoPlayerController : IAsyncDisposable
{
    private readonly LibVLC _libVlc;
    private readonly MediaPlayer _player;
    private Media? _currentMedia;
    /// <summary>
    /// Serialises PlayFromAsync, TrySeekInPlaceAsync, StopAsync and DisposeAsync, so one media
    /// switch completes before the next begins.
    /// </summary>
    private readonly SemaphoreSlim _opLock = new(1, 1);

    private volatile bool _isPlaying = false;
    private long _cachedTimeMs = 0;
    /// <summary>
    /// Milliseconds added to the player's own time to get the timeline position. It stays zero
    /// unless PlayFromAsync was called with useVirtualOffset.
    /// </summary>
    private long _playbackBaseOffsetMs = 0;
    private float _cachedBuffering = 0f;
    /// <summary>
    /// Set from 0 to 1 once, by DisposeAsync through Interlocked.Exchange; every public method
    /// reads it first.
    /// </summary>
    private int _disposed = 0;

    public MediaPlayer MediaPlayer => _player;
    public bool IsPlaying => _isPlaying;
    public TimeSpan CachedPosition => TimeSpan.FromMilliseconds(Interlocked.Read(ref _cachedTimeMs));
    public float CachedBuffering => _cachedBuffering;

    public event Action<TimeSpan>? PositionChanged;
    public event Action<bool>? PlayingStateChanged;
    public event Action<float>? BufferingChanged;
    public event Action<IReadOnlyList<AudioTrackItem>, int>? AudioTracksChanged;
    public event Action? EndReached;
    public event Action<string>? ErrorOccurred;

    public VideoPlayerController()
    {
        // Loads the native LibVLC libraries and must run before the LibVLC instance below is
        // created.
        LibVLCSharp.Shared.Core.Initialize();

        // 2500 ms of network caching buffers ahead of the playhead, and HTTP reconnect lets VLC
        // reopen the stream URL if the connection drops.
        _libVlc = new LibVLC(
            "--no-video-title-show",
            "--network-caching=2500",
            "--http-reconnect"
        );

        _player = new MediaPlayer(_libVlc);

        _player.TimeChanged += (_, e) =>
        {
            // Example: after starting at 10:00 with a virtual offset, the base is 600000, so a
            // player time of 5000 gives 605000 ms on the timeline.
            var actualTimeMs = Interlocked.Read(ref _playbackBaseOffsetMs) + e.Time;
            Interlocked.Exchange(ref _cachedTimeMs, actualTimeMs);
            PositionChanged?.Invoke(TimeSpan.FromMilliseconds(actualTimeMs));
        };

        _player.Playing += (_, _) =>
        {
            _isPlaying = true;
            PlayingStateChanged?.Invoke(true);
            // Tracks are queried once playback starts, when the media has been opened.
            NotifyAudioTracks();
        };

        _player.Paused += (_, _) =>
        {
            _isPlaying = false;
            PlayingStateChanged?.Invoke(false);
        };

        _player.Stopped += (_, _) =>
        {
            _isPlaying = false;
            PlayingStateChanged?.Invoke(false);
        };

        _player.EndReached += (_, _) =>
        {
            _isPlaying = false;
            PlayingStateChanged?.Invoke(false);
            EndReached?.Invoke();
        };

        // e.Cache is the buffer fill percentage LibVLC reports; it is stored for polling readers
        // and forwarded to subscribers.
        _player.Buffering += (_, e) =>
        {
            _cachedBuffering = e.Cache;
            BufferingChanged?.Invoke(e.Cache);
        };

        _player.EncounteredError += (_, _) =>
        {
            _isPlaying = false;
            PlayingStateChanged?.Invoke(false);
            // The message is fixed; no detail from LibVLC is passed on.
            ErrorOccurred?.Invoke("Playback error: waiting for torrent data or unsupported stream.");
        };
    }

    public Task<bool> TakeSnapshotAsync(string outputPath)
    {
        // Returns false instead of throwing when disposed or when LibVLC fails. The check repeats
        // inside the task because disposal may start in between.
        if (Volatile.Read(ref _disposed) != 0) return Task.FromResult(false);

        return Task.Run(() =>
        {
            if (Volatile.Read(ref _disposed) != 0) return false;
            try
            {
                // Captures video output 0; a width and height of 0 keep the source size.
                return _player.TakeSnapshot(0, outputPath, 0, 0);
            }
            catch
            {
                return false;
            }
        });
    }

    public void SetVolume(int volume)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // Clamped to 0–100 before the async call, e.g. 150 becomes 100 and -5 becomes 0.
        var clamped = Math.Clamp(volume, 0, 100);
        // Fire-and-forget: the setter runs on the thread pool and any exception is swallowed, so
        // the caller gets no confirmation. The same pattern is used for mute and audio track.
        _ = Task.Run(() =>
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            try { _player.Volume = clamped; } catch { }
        });
    }

    public void SetMute(bool muted)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        _ = Task.Run(() =>
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            try { _player.Mute = muted; } catch { }
        });
    }

    public void SetAudioTrack(int trackId)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        _ = Task.Run(() =>
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            try { _player.SetAudioTrack(trackId); } catch { }
        });
    }

    private void NotifyAudioTracks()
    {
        _ = Task.Run(async () =>
        {
            // Waits 350 ms so the track list has time to fill. If it is still null or empty
            // afterwards, no event is raised.
            await Task.Delay(350).ConfigureAwait(false);
            if (Volatile.Read(ref _disposed) != 0) return;

            try
            {
                var tracks = _player.AudioTrackDescription;
                if (tracks is null || tracks.Length == 0) return;

                // Drops negative ids, then numbers unnamed tracks by position in the filtered
                // list, so the first unnamed one becomes "Audio 1".
                var list = tracks
                    .Where(d => d.Id >= 0)
                    .Select((d, i) => new AudioTrackItem(d.Id, string.IsNullOrWhiteSpace(d.Name) ? $"Audio {i + 1}" : d.Name))
                    .ToList();

                // Passes the currently selected track id along with the list, so a listener can
                // preselect it.
                AudioTracksChanged?.Invoke(list, _player.AudioTrack);
            }
            catch { }
        });
    }

    /// <summary>
    /// Attempts to seek the currently active media session without stopping or re-opening it.
    /// </summary>
    /// <param name="targetPosition">New playhead timeline position offset.</param>
    /// <param name="prePrioritizeTargetAsync">Callback invoked before seeking.</param>
    public async Task<bool> TrySeekInPlaceAsync(TimeSpan targetPosition, Func<Task> prePrioritizeTargetAsync)
    {
        if (Volatile.Read(ref _disposed) != 0) return false;
        await _opLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return false;
            // In-place seeking needs the player's time to equal timeline time. With no media
            // loaded or a virtual offset active it returns false, so the caller can reopen through
            // PlayFromAsync.
            if (_currentMedia is null || Interlocked.Read(ref _playbackBaseOffsetMs) != 0) return false;

            var seekableAndPlaying = await Task.Run(() =>
            {
                if (!_player.IsSeekable) return false;
                var state = _player.State;
                return state == VLCState.Playing || state == VLCState.Buffering || state == VLCState.Paused;
            }).ConfigureAwait(false);

            if (!seekableAndPlaying)
            {
                return false;
            }

            // Awaited inside the lock before the seek, so whatever it prepares is done before the
            // player moves.
            await prePrioritizeTargetAsync().ConfigureAwait(false);

            var targetMs = (long)Math.Max(0, targetPosition.TotalMilliseconds);
            // Updated ahead of the seek so CachedPosition reports the target at once, before the
            // next TimeChanged; negative targets are clamped to 0.
            Interlocked.Exchange(ref _cachedTimeMs, targetMs);

            // Seek the current media directly without re-opening it.
            await Task.Run(() => _player.Time = targetMs).ConfigureAwait(false);
            return true;
        }
        finally
        {
            // A call that waited while the controller was disposed releases a disposed lock.
            try { _opLock.Release(); } catch (ObjectDisposedException) { /* disposed meanwhile */ }
        }
    }

    public async Task PlayFromAsync(
        string streamUrl,
        TimeSpan startPosition,
        Func<Task> abortPreviousConsumerAsync,
        bool useVirtualOffset = false)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        await _opLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            // Runs inside the lock, before the old media is stopped and disposed, so the previous
            // consumer is ended before its stream is replaced.
            await abortPreviousConsumerAsync().ConfigureAwait(false);

            await Task.Run(() =>
            {
                _player.Stop();
                _currentMedia?.Dispose();

                var newMedia = new Media(_libVlc, new Uri(streamUrl));

                // With a virtual offset, no start-time option is added; reported times are shifted
                // by the base instead.
                if (useVirtualOffset)
                {
                    Interlocked.Exchange(ref _playbackBaseOffsetMs, (long)Math.Max(0, startPosition.TotalMilliseconds));
                }
                else
                {
                    Interlocked.Exchange(ref _playbackBaseOffsetMs, 0);

                    if (startPosition > TimeSpan.Zero)
                    {
                        // Invariant culture keeps a dot separator, with at most three decimals,
                        // e.g. 83.25 s gives ":start-time=83.25".
                        var seconds = startPosition.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
                        newMedia.AddOption($":start-time={seconds}");
                    }
                }

                _currentMedia = newMedia;
                // Seeds CachedPosition with the requested start so readers see it before playback
                // reports any time.
                Interlocked.Exchange(ref _cachedTimeMs, (long)Math.Max(0, startPosition.TotalMilliseconds));
                _player.Play(newMedia);
            }).ConfigureAwait(false);
        }
        finally
        {
            try { _opLock.Release(); } catch (ObjectDisposedException) { /* disposed meanwhile */ }
        }
    }

    public async Task StopAsync(Func<Task> abortConsumerAsync)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        await _opLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            await abortConsumerAsync().ConfigureAwait(false);
            await Task.Run(() => _player.Stop()).ConfigureAwait(false);
            // Cleared here as well as in the Stopped handler, so IsPlaying is false once this task
            // completes.
            _isPlaying = false;
        }
        finally
        {
            try { _opLock.Release(); } catch (ObjectDisposedException) { /* disposed meanwhile */ }
        }
    }

    /// <summary>
    /// IAsyncDisposable entry point; disposes without aborting any consumer.
    /// </summary>
    public ValueTask DisposeAsync() => DisposeAsync(abortConsumerBeforeStop: null);

    public async ValueTask DisposeAsync(Func<Task>? abortConsumerBeforeStop)
    {
        // Only the first call proceeds and later calls return at once. The flag also turns away
        // new operations before they wait on the lock.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        // Waits for a running operation to release the lock, so native objects aren't freed while
        // it uses them.
        await _opLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (abortConsumerBeforeStop is not null)
            {
                try
                {
                    await abortConsumerBeforeStop().ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // Each teardown step has its own catch, so one failure doesn't skip the rest. The
            // player is disposed before the LibVLC instance it was created from.
            await Task.Run(() =>
            {
                try { _player.Stop(); } catch { }

                try { _currentMedia?.Dispose(); } catch { }
                _currentMedia = null;

                try { _player.Dispose(); } catch { }
                try { _libVlc.Dispose(); } catch { }
            }).ConfigureAwait(false);
        }
        finally
        {
            // Released before the semaphore is disposed; operations that were already waiting
            // release afterwards and catch ObjectDisposedException.
            _opLock.Release();
            _opLock.Dispose();
        }
    }
}
