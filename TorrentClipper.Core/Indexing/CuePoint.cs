namespace TorrentClipper.Core.Indexing;

/// <summary>
/// A keyframe, cluster or chunk start: its presentation time and the file offset its data begins at.
/// </summary>
public sealed record CuePoint(TimeSpan Time, long ByteOffset);
