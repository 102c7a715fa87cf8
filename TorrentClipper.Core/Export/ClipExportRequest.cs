using System;

namespace TorrentClipper.Core.Export;

/// <summary>
/// One clip request: a contiguous time range of a single file in an
/// already-seeded torrent, to be exported as a stream-copied clip.
/// </summary>
public sealed record ClipExportRequest(
    string TorrentId,
    int FileIndex,
    TimeSpan Start,
    TimeSpan End,
    string OutputPath,
    ClipExportMode Mode = ClipExportMode.OriginalQualityCopy,
    int MaxStrictRetries = 6,
    TimeSpan? PieceTimeout = null);

/// <summary>
/// Progress report emitted while waiting for required pieces.
/// </summary>
public sealed record ClipExportProgress(
    string Phase,
    int PiecesHave,
    int PiecesNeeded,
    long DownloadRateBytesPerSec,
    string StatusMessage);

/// <summary>
/// Final result of one clip export, including the keyframe the clip
/// actually begins at.
/// </summary>
public sealed record ClipExportResult(
    string OutputPath,
    TimeSpan ActualKeyframeStart,
    ClipExportMode Mode,
    int InitialPrefetchedPieces,
    int StrictRetryCount,
    int ExtraPiecesFetchedOnStrictMiss,
    int TotalPiecesOnDisk,
    long TotalDownloadedBytes);
