/*
 * Immutable records that System.Text.Json binds to snake_case JSON. They cover torrent metadata
 * with its file list, live download status with lists of piece indexes, and diagnostics that group
 * tracker states and timestamped events. Each positional parameter sets its wire name explicitly,
 * so renaming a C# member does not change the JSON key.
 */
using System.Text.Json.Serialization;

namespace TorrentClipper.Core.Engine;

/// <summary>
/// The property: target puts JsonPropertyName on the generated property. Without it, the attribute
/// would land only on the constructor parameter and the snake_case names would not be used.
/// </summary>
public sealed record TorrentInfoDto(
    [property: JsonPropertyName("torrent_id")] string TorrentId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("has_metadata")] bool HasMetadata,
    [property: JsonPropertyName("total_size")] long TotalSize,
    [property: JsonPropertyName("piece_length")] int PieceLength,
    [property: JsonPropertyName("num_pieces")] int NumPieces,
    [property: JsonPropertyName("files")] IReadOnlyList<TorrentFileDto> Files);

/// <summary>
/// HaveCount is its own field and is not computed from HavePieces here.
/// </summary>
public sealed record TorrentStatusDto(
    [property: JsonPropertyName("torrent_id")] string TorrentId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("total_size")] long TotalSize,
    [property: JsonPropertyName("piece_length")] int PieceLength,
    [property: JsonPropertyName("num_pieces")] int NumPieces,
    [property: JsonPropertyName("downloaded_bytes")] long DownloadedBytes,
    [property: JsonPropertyName("download_rate")] long DownloadRate,
    [property: JsonPropertyName("num_peers")] int NumPeers,
    [property: JsonPropertyName("num_seeds")] int NumSeeds,
    [property: JsonPropertyName("have_count")] int HaveCount,
    [property: JsonPropertyName("have_pieces")] IReadOnlyList<int> HavePieces,
    [property: JsonPropertyName("wanted_pieces")] IReadOnlyList<int> WantedPieces);

public sealed record TrackerDiagDto(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("http_code")] int HttpCode,
    [property: JsonPropertyName("peers")] int Peers,
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("times_in_row")] int TimesInRow);

/// <summary>
/// Timestamp is kept as the raw ts string and is not parsed into a date type.
/// </summary>
public sealed record DiagEventDto(
    [property: JsonPropertyName("ts")] string Timestamp,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("message")] string Message);

public sealed record EngineDiagnosticsDto(
    [property: JsonPropertyName("trackers")] IReadOnlyList<TrackerDiagDto> Trackers,
    [property: JsonPropertyName("events")] IReadOnlyList<DiagEventDto> Events);
