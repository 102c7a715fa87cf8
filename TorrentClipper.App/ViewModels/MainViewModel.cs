using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using TorrentClipper.App.Services;
using TorrentClipper.Core.Cache;
using TorrentClipper.Core.Engine;
using TorrentClipper.Core.Export;
using TorrentClipper.Core.Queue;

namespace TorrentClipper.App.ViewModels;

/// <summary>One queue row, rebuilt from the processor's jobs on every QueueChanged.</summary>
public sealed record JobRow(string Id, string Title, BatchJobStatus Status, double ProgressPercent, string StatusDetail, string Log);

/// <summary>
/// The window's DataContext: joins the Core services and the player to the five pages. Services are
/// created by App at start; this class only drives them.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>The engine consumer the player streams as; stopping releases its wanted pieces.</summary>
    private const string PlayerConsumer = "player";
    private static readonly TimeSpan SeekStep = TimeSpan.FromSeconds(10);

    private readonly AppSettings _settings;
    private readonly EngineHost _engine;
    private readonly CacheManager _cache;
    private readonly ClipExporter _exporter;
    private readonly BatchQueueProcessor _queue;
    private readonly VideoPlayerController _player;
    private readonly string _logFolder;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer _timer;
    private bool _refreshing;
    private CancellationTokenSource? _exportCts;
    private string? _source;
    private TorrentInfoDto? _torrent;

    public event PropertyChangedEventHandler? PropertyChanged;

    public AppLocalization Loc { get; } = new();

    public MainViewModel(AppSettings settings, EngineHost engine, CacheManager cache, ClipExporter exporter,
        BatchQueueProcessor queue, VideoPlayerController player, string logFolder)
    {
        _settings = settings;
        _engine = engine;
        _cache = cache;
        _exporter = exporter;
        _queue = queue;
        _player = player;
        _logFolder = logFolder;
        Loc.IsArabic = settings.IsArabic;
        _queue.DeleteCacheAfterExport = settings.DeleteCacheAfterExport;

        NavigateCommand = new RelayCommand(p => PageIndex = int.Parse((string)p!, CultureInfo.InvariantCulture));
        OpenTorrentCommand = Async(OpenTorrentFileAsync);
        OpenMagnetCommand = Async(() => OpenSourceAsync(MagnetText.Trim()), () => MagnetText.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase));
        PlayCommand = Async(() => PlayFromAsync(Playhead), () => SelectedFile is not null);
        PauseCommand = Async(StopAsync);
        PlayPauseCommand = Async(() => _player.IsPlaying ? StopAsync() : PlayFromAsync(Playhead), () => SelectedFile is not null);
        GoCommand = Async(() => SeekToAsync(ParseTime(PlayheadText) ?? Playhead));
        SeekBackCommand = Async(() => SeekToAsync(Playhead - SeekStep));
        SeekForwardCommand = Async(() => SeekToAsync(Playhead + SeekStep));
        SnapshotCommand = Async(SnapshotAsync);
        FullscreenCommand = new RelayCommand(() => IsFullscreen = !IsFullscreen);
        ExitFullscreenCommand = new RelayCommand(() => IsFullscreen = false);
        OpenFolderCommand = new RelayCommand(() => OpenFolder(OutputFolder));
        StartAtPlayheadCommand = new RelayCommand(() => ClipStartText = FormatTime(Playhead));
        EndAtPlayheadCommand = new RelayCommand(() => ClipEndText = FormatTime(Playhead));
        DownloadClipCommand = Async(DownloadClipAsync, () => SelectedFile is not null && !IsExporting);
        CancelDownloadCommand = new RelayCommand(() => _exportCts?.Cancel());
        AddToQueueCommand = new RelayCommand(AddToQueue, () => SelectedFile is not null);

        CancelJobCommand = new RelayCommand(p => _queue.CancelJob((string)p!));
        RetryJobCommand = new RelayCommand(p => _queue.RetryJob((string)p!));
        RemoveJobCommand = new RelayCommand(p => _queue.RemoveJob((string)p!));
        PauseQueueCommand = new RelayCommand(_queue.PauseQueue);
        ResumeQueueCommand = new RelayCommand(_queue.ResumeQueue);
        ClearFinishedCommand = new RelayCommand(() => _queue.ClearFinished());

        OpenLogFolderCommand = new RelayCommand(() => OpenFolder(_logFolder));

        RefreshCacheCommand = new RelayCommand(RefreshCache);
        ClearCacheEntryCommand = new RelayCommand(p => { _cache.ClearEntry((string)p!); RefreshCache(); });
        TogglePinCommand = new RelayCommand(p => { var e = (CacheEntryInfo)p!; _cache.SetPinned(e.Id, !e.IsPinned); RefreshCache(); });
        ClearAllUnpinnedCommand = new RelayCommand(() => { _cache.ClearAllUnpinned(); RefreshCache(); });

        ToggleLanguageCommand = new RelayCommand(() => { Loc.IsArabic = !Loc.IsArabic; _settings.IsArabic = Loc.IsArabic; _settings.Save(); });

        _player.PositionChanged += t => OnUi(() => Playhead = t);
        _player.PlayingStateChanged += playing => OnUi(() => { IsPlaying = playing; Raise(nameof(IsIdle)); Raise(nameof(IsBuffering)); });
        _player.BufferingChanged += cache => OnUi(() => { Buffering = cache; Raise(nameof(IsBuffering)); });
        _player.AudioTracksChanged += (tracks, current) => OnUi(() =>
        {
            AudioTracks.Clear();
            foreach (var t in tracks) AudioTracks.Add(t);
            _selectedAudioTrack = tracks.FirstOrDefault(t => t.Id == current);
            Raise(nameof(SelectedAudioTrack));
        });
        _player.ErrorOccurred += message => OnUi(() => StatusMessage = message);
        _queue.QueueChanged += () => OnUi(RefreshJobs);
        _queue.JobCompleted += _ => OnUi(EnforceCacheLimit);

        RefreshJobs();
        EnforceCacheLimit();
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, async (_, _) => await RefreshStatusAsync(), _dispatcher);
    }

    // ---- commands ----

    public ICommand NavigateCommand { get; }
    public ICommand OpenTorrentCommand { get; }
    public AsyncRelayCommand OpenMagnetCommand { get; }
    public AsyncRelayCommand PlayCommand { get; }
    public ICommand PauseCommand { get; }
    public AsyncRelayCommand PlayPauseCommand { get; }
    public ICommand GoCommand { get; }
    public ICommand SeekBackCommand { get; }
    public ICommand SeekForwardCommand { get; }
    public ICommand SnapshotCommand { get; }
    public ICommand FullscreenCommand { get; }
    public ICommand ExitFullscreenCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand StartAtPlayheadCommand { get; }
    public ICommand EndAtPlayheadCommand { get; }
    public AsyncRelayCommand DownloadClipCommand { get; }
    public ICommand CancelDownloadCommand { get; }
    public RelayCommand AddToQueueCommand { get; }
    public ICommand CancelJobCommand { get; }
    public ICommand RetryJobCommand { get; }
    public ICommand RemoveJobCommand { get; }
    public ICommand PauseQueueCommand { get; }
    public ICommand ResumeQueueCommand { get; }
    public ICommand ClearFinishedCommand { get; }
    public ICommand OpenLogFolderCommand { get; }
    public ICommand RefreshCacheCommand { get; }
    public ICommand ClearCacheEntryCommand { get; }
    public ICommand TogglePinCommand { get; }
    public ICommand ClearAllUnpinnedCommand { get; }
    public ICommand ToggleLanguageCommand { get; }

    // ---- navigation and shared state ----

    private int _pageIndex;
    /// <summary>0 player, 1 batch queue, 2 network doctor, 3 cache, 4 settings.</summary>
    public int PageIndex
    {
        get => _pageIndex;
        set
        {
            if (!Set(ref _pageIndex, value)) return;
            if (value == 3) RefreshCache();
            if (value == 2) _ = RefreshDiagnosticsAsync();
        }
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage { get => _statusMessage; set => Set(ref _statusMessage, value); }

    // ---- player page ----

    private string _magnetText = string.Empty;
    public string MagnetText { get => _magnetText; set { Set(ref _magnetText, value); RaiseCommandStates(); } }

    public ObservableCollection<TorrentFileDto> Files { get; } = new();

    private TorrentFileDto? _selectedFile;
    public TorrentFileDto? SelectedFile { get => _selectedFile; set { Set(ref _selectedFile, value); RaiseCommandStates(); } }

    private TimeSpan _playhead;
    public TimeSpan Playhead
    {
        get => _playhead;
        set
        {
            if (Set(ref _playhead, value < TimeSpan.Zero ? TimeSpan.Zero : value))
                PlayheadText = FormatTime(_playhead);
        }
    }

    private string _playheadText = "00:00:00";
    public string PlayheadText { get => _playheadText; set => Set(ref _playheadText, value); }

    private bool _isPlaying;
    public bool IsPlaying { get => _isPlaying; private set => Set(ref _isPlaying, value); }
    public bool IsIdle => !IsPlaying;

    private float _buffering;
    public float Buffering { get => _buffering; private set => Set(ref _buffering, value); }
    public bool IsBuffering => IsPlaying && Buffering < 100f;

    public ObservableCollection<AudioTrackItem> AudioTracks { get; } = new();

    private AudioTrackItem? _selectedAudioTrack;
    public AudioTrackItem? SelectedAudioTrack
    {
        get => _selectedAudioTrack;
        set { if (Set(ref _selectedAudioTrack, value) && value is not null) _player.SetAudioTrack(value.Id); }
    }

    private int _volume = 100;
    public int Volume { get => _volume; set { if (Set(ref _volume, value)) _player.SetVolume(value); } }

    private bool _isMuted;
    public bool IsMuted { get => _isMuted; set { if (Set(ref _isMuted, value)) _player.SetMute(value); } }

    private bool _isFullscreen;
    public bool IsFullscreen { get => _isFullscreen; set => Set(ref _isFullscreen, value); }

    private string _clipStartText = "00:00:00";
    public string ClipStartText { get => _clipStartText; set => Set(ref _clipStartText, value); }

    private string _clipEndText = "00:00:30";
    public string ClipEndText { get => _clipEndText; set => Set(ref _clipEndText, value); }

    private int _modeIndex;
    /// <summary>The ClipExportMode value, in the order the enum declares them.</summary>
    public int ModeIndex { get => _modeIndex; set => Set(ref _modeIndex, value); }

    private bool _isExporting;
    public bool IsExporting { get => _isExporting; private set { Set(ref _isExporting, value); RaiseCommandStates(); } }

    private string _downloadSpeedText = "-";
    public string DownloadSpeedText { get => _downloadSpeedText; private set => Set(ref _downloadSpeedText, value); }
    private string _torrentSizeText = "-";
    public string TorrentSizeText { get => _torrentSizeText; private set => Set(ref _torrentSizeText, value); }
    private string _downloadedText = "-";
    public string DownloadedText { get => _downloadedText; private set => Set(ref _downloadedText, value); }
    private string _peersText = "-";
    public string PeersText { get => _peersText; private set => Set(ref _peersText, value); }
    private string _clipSizeText = "-";
    public string ClipSizeText { get => _clipSizeText; private set => Set(ref _clipSizeText, value); }
    private string _stillNeededText = "-";
    public string StillNeededText { get => _stillNeededText; private set => Set(ref _stillNeededText, value); }
    private string _etaText = "-";
    public string EtaText { get => _etaText; private set => Set(ref _etaText, value); }

    // ---- queue page ----

    public ObservableCollection<JobRow> Jobs { get; } = new();

    private JobRow? _selectedJob;
    public JobRow? SelectedJob { get => _selectedJob; set => Set(ref _selectedJob, value); }

    public bool DeleteCacheAfterExport
    {
        get => _settings.DeleteCacheAfterExport;
        set { _settings.DeleteCacheAfterExport = _queue.DeleteCacheAfterExport = value; SaveSetting(); }
    }

    // ---- network doctor page ----

    public ObservableCollection<TrackerDiagDto> Trackers { get; } = new();
    public ObservableCollection<DiagEventDto> Events { get; } = new();

    // ---- cache page ----

    public ObservableCollection<CacheEntryInfo> CacheEntries { get; } = new();

    public bool AutoEvict { get => _settings.AutoEvict; set { _settings.AutoEvict = value; SaveSetting(); EnforceCacheLimit(); } }
    public double MaxCacheGb { get => _settings.MaxCacheGb; set { _settings.MaxCacheGb = value; SaveSetting(); EnforceCacheLimit(); } }

    // ---- settings page ----

    /// <summary>Seeding, the cache folder and the listen port are read at start, so they apply on the next one.</summary>
    public bool SeedingEnabled { get => _settings.SeedingEnabled; set { _settings.SeedingEnabled = value; SaveSetting(); } }
    public string OutputFolder { get => _settings.OutputFolder; set { _settings.OutputFolder = value; SaveSetting(); } }
    public string CacheFolder { get => _settings.CacheFolder; set { _settings.CacheFolder = value; SaveSetting(); } }
    public int ListenPort { get => _settings.ListenPort; set { _settings.ListenPort = value; SaveSetting(); } }

    // ---- player actions ----

    /// <summary>LibVLC draws into this window handle, the WinForms panel in the player page.</summary>
    public void SetVideoSurface(IntPtr handle) => _player.MediaPlayer.Hwnd = handle;

    private async Task OpenTorrentFileAsync()
    {
        var dialog = new OpenFileDialog { Filter = "Torrent (*.torrent)|*.torrent" };
        if (dialog.ShowDialog() == true)
            await OpenSourceAsync(dialog.FileName);
    }

    /// <summary>Opens a .torrent path or magnet link into the cache folder; also the window's drop target.</summary>
    public async Task OpenSourceAsync(string source)
    {
        if (_torrent is not null)
            await StopAsync();
        var info = await _engine.OpenTorrentAsync(source, _cache.CacheRoot);
        _source = source;
        _torrent = info;
        Files.Clear();
        foreach (var f in info.Files) Files.Add(f);
        // The largest file is the one most likely to be the video.
        SelectedFile = info.Files.OrderByDescending(f => f.Size).FirstOrDefault();
        Playhead = TimeSpan.Zero;
        StatusMessage = info.Name;
    }

    private Task PlayFromAsync(TimeSpan position)
    {
        if (_torrent is null || SelectedFile is null) return Task.CompletedTask;
        var url = _engine.BuildStreamUrl(_torrent.TorrentId, SelectedFile.Index, consumer: PlayerConsumer);
        return _player.PlayFromAsync(url, position, ReleasePlayerAsync);
    }

    private Task StopAsync() => _player.StopAsync(ReleasePlayerAsync);

    private Task ReleasePlayerAsync() =>
        _torrent is null ? Task.CompletedTask : _engine.ReleaseWantedAsync(_torrent.TorrentId, PlayerConsumer);

    private async Task SeekToAsync(TimeSpan target)
    {
        Playhead = target;
        if (_torrent is null || !_player.IsPlaying) return;
        var torrentId = _torrent.TorrentId;
        if (!await _player.TrySeekInPlaceAsync(Playhead, () => _engine.BoostTorrentAsync(torrentId)))
            await PlayFromAsync(Playhead);
    }

    private async Task SnapshotAsync()
    {
        Directory.CreateDirectory(OutputFolder);
        var path = Path.Combine(OutputFolder, $"snapshot_{DateTime.Now:yyyyMMdd_HHmmss}.png");
        StatusMessage = await _player.TakeSnapshotAsync(path) ? path : "Snapshot failed.";
    }

    private bool TryClipRange(out TimeSpan start, out TimeSpan end)
    {
        start = ParseTime(ClipStartText) ?? TimeSpan.Zero;
        end = ParseTime(ClipEndText) ?? TimeSpan.Zero;
        if (end > start) return true;
        StatusMessage = "End must be after Start.";
        return false;
    }

    private string ClipOutputPath(TimeSpan start, TimeSpan end, ClipExportMode mode)
    {
        var file = SelectedFile!;
        var extension = mode == ClipExportMode.EditorReadyMp4 ? ".mp4" : Path.GetExtension(file.Path);
        var name = $"{Path.GetFileNameWithoutExtension(file.Path)}_{start:hhmmss}-{end:hhmmss}{extension}";
        return Path.Combine(OutputFolder, name);
    }

    private async Task DownloadClipAsync()
    {
        if (_torrent is null || SelectedFile is null || !TryClipRange(out var start, out var end)) return;
        var mode = (ClipExportMode)ModeIndex;
        var request = new ClipExportRequest(_torrent.TorrentId, SelectedFile.Index, start, end, ClipOutputPath(start, end, mode), mode);
        var pieceLength = _torrent.PieceLength;
        // Progress posts to the UI thread, where these properties are bound.
        var progress = new Progress<ClipExportProgress>(p =>
        {
            var remaining = (long)(p.PiecesNeeded - p.PiecesHave) * pieceLength;
            ClipSizeText = FormatBytes((long)p.PiecesNeeded * pieceLength);
            StillNeededText = $"{p.PiecesNeeded - p.PiecesHave} / {p.PiecesNeeded}";
            EtaText = p.DownloadRateBytesPerSec > 0 ? FormatTime(TimeSpan.FromSeconds(remaining / p.DownloadRateBytesPerSec)) : "-";
            StatusMessage = p.StatusMessage;
        });
        _exportCts = new CancellationTokenSource();
        IsExporting = true;
        try
        {
            var result = await _exporter.ExportAsync(request, progress, _exportCts.Token);
            StatusMessage = $"Saved {result.OutputPath}";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Clip download cancelled.";
        }
        finally
        {
            IsExporting = false;
            _exportCts.Dispose();
            _exportCts = null;
        }
    }

    private void AddToQueue()
    {
        if (_source is null || SelectedFile is null || !TryClipRange(out var start, out var end)) return;
        var mode = (ClipExportMode)ModeIndex;
        _queue.Enqueue(new BatchJob
        {
            Source = _source,
            FileIndex = SelectedFile.Index,
            Start = start,
            End = end,
            Mode = mode,
            OutputPath = ClipOutputPath(start, end, mode),
        });
    }

    // ---- refreshers ----

    private async Task RefreshStatusAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            if (_torrent is not null)
            {
                var status = await _engine.GetStatusAsync(_torrent.TorrentId);
                DownloadSpeedText = FormatBytes(status.DownloadRate) + "/s";
                TorrentSizeText = FormatBytes(status.TotalSize);
                DownloadedText = $"{FormatBytes(status.DownloadedBytes)} ({status.HaveCount}/{status.NumPieces})";
                PeersText = $"{status.NumPeers} ({status.NumSeeds})";
            }
            if (PageIndex == 2)
                await RefreshDiagnosticsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            _refreshing = false;
        }
    }

    private async Task RefreshDiagnosticsAsync()
    {
        var diagnostics = await _engine.GetDiagnosticsAsync();
        Trackers.Clear();
        foreach (var t in diagnostics.Trackers) Trackers.Add(t);
        Events.Clear();
        foreach (var e in diagnostics.Events.Reverse()) Events.Add(e);
    }

    private void RefreshJobs()
    {
        var selectedId = SelectedJob?.Id;
        Jobs.Clear();
        foreach (var j in _queue.SnapshotJobs())
        {
            var title = $"{Path.GetFileName(j.OutputPath)}  {j.Start:hh\\:mm\\:ss} → {j.End:hh\\:mm\\:ss}";
            Jobs.Add(new JobRow(j.Id, title, j.Status, j.ProgressPercent, j.StatusDetail, string.Join(Environment.NewLine, j.Log.ToArray())));
        }
        SelectedJob = Jobs.FirstOrDefault(j => j.Id == selectedId);
    }

    private void RefreshCache()
    {
        CacheEntries.Clear();
        foreach (var e in _cache.ListEntries()) CacheEntries.Add(e);
    }

    private void EnforceCacheLimit()
    {
        if (AutoEvict)
        {
            // Torrents that unfinished jobs still read from are never evicted.
            var busy = _queue.SnapshotJobs()
                .Where(j => j.Status is BatchJobStatus.Pending or BatchJobStatus.Running or BatchJobStatus.Retrying or BatchJobStatus.Paused)
                .Select(j => j.TorrentId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _cache.EnforceLimit((long)(MaxCacheGb * 1024 * 1024 * 1024), busy);
        }
        if (PageIndex == 3) RefreshCache();
    }

    // ---- helpers ----

    private AsyncRelayCommand Async(Func<Task> execute, Func<bool>? canExecute = null) =>
        new(execute, canExecute, onError: ex => StatusMessage = ex.Message);

    /// <summary>These commands' predicates read state that just changed; the buttons ask again.</summary>
    private void RaiseCommandStates()
    {
        OpenMagnetCommand.RaiseCanExecuteChanged();
        PlayCommand.RaiseCanExecuteChanged();
        PlayPauseCommand.RaiseCanExecuteChanged();
        DownloadClipCommand.RaiseCanExecuteChanged();
        AddToQueueCommand.RaiseCanExecuteChanged();
    }

    private void OnUi(Action action) => _dispatcher.BeginInvoke(action);

    private void SaveSetting([CallerMemberName] string? name = null)
    {
        _settings.Save();
        Raise(name);
    }

    private static void OpenFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>Reads "ss", "mm:ss" or "hh:mm:ss"; null when it isn't a time.</summary>
    private static TimeSpan? ParseTime(string text)
    {
        double seconds = 0;
        foreach (var part in text.Trim().Split(':'))
        {
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value < 0) return null;
            seconds = seconds * 60 + value;
        }
        return TimeSpan.FromSeconds(seconds);
    }

    private static string FormatTime(TimeSpan t) => t.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);

    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.00} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.0} MB",
        >= 1L << 10 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} B",
    };

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    private void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>The player first, releasing its consumer while the engine still runs, then the queue and the engine.</summary>
    public async ValueTask DisposeAsync()
    {
        _timer.Stop();
        _exportCts?.Cancel();
        await _player.DisposeAsync(ReleasePlayerAsync).ConfigureAwait(false);
        await _queue.DisposeAsync().ConfigureAwait(false);
        await _engine.DisposeAsync().ConfigureAwait(false);
    }
}
