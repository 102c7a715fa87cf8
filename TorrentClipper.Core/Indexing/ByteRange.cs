namespace TorrentClipper.Core.Indexing;

/// <summary>
/// A span of file bytes. End is inclusive, so a range of one byte has Start == End.
/// </summary>
public sealed record ByteRange(long Start, long End);
