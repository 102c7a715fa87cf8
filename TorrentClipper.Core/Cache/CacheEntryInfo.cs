namespace TorrentClipper.Core.Cache;

/// <summary>
/// One per-torrent cache folder. Id is the folder name, which is the torrent id the engine saved it under.
/// </summary>
public sealed record CacheEntryInfo(string Id, string FolderPath, long SizeBytes, DateTime LastWriteUtc, bool IsPinned);
