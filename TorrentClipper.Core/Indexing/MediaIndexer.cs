using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorrentClipper.Core.Indexing;

/// <summary>
/// Container-aware indexing entry point: detects the container format from a magic-byte prefix read off the seekable
/// <see cref="Stream"/> and dispatches to the matching MKV/MP4/MPEG-TS parser, returning a unified
/// <see cref="MediaIndex"/> for keyframe/cluster/GOP-accurate clip planning. Unrecognized formats return a
/// non-exact (empty-cue) index that the planner handles via its duration-proportional fallback.
/// </summary>
public static class MediaIndexer
{
    public static async Task<MediaIndex> IndexAsync(Stream stream, CancellationToken ct = default)
    {
        // Both Length and the Seek below need a seekable stream.
        if (!stream.CanSeek)
        {
            throw new ArgumentException("Stream must be seekable.", nameof(stream));
        }
        var fileSize = stream.Length;
        // Files under 16 bytes are not probed. The resulting index has zero duration, so the
        // planner fetches the whole file.
        if (fileSize < 16)
        {
            return new MediaIndex(ContainerKind.Unknown, TimeSpan.Zero, fileSize, false, Array.Empty<CuePoint>(), Array.Empty<ByteRange>());
        }

        // Read up to 1 KiB from the start of the file to detect the container.
        var probe = new byte[(int)Math.Min(1024, fileSize)];
        // Probing starts at offset 0 whatever the stream's current position.
        stream.Seek(0, SeekOrigin.Begin);
        var read = await MkvIndexer.ReadFullAsync(stream, probe, ct).ConfigureAwait(false);
        // The checks see only the bytes actually read, and each one guards its own minimum length.
        ReadOnlySpan<byte> header = probe.AsSpan(0, read);

        // Matroska/WebM: EBML element ID "1A 45 DF A3" at offset 0.
        if (read >= 4 && header[0] == 0x1A && header[1] == 0x45 && header[2] == 0xDF && header[3] == 0xA3)
        {
            return await MkvIndexer.IndexAsync(stream, ct).ConfigureAwait(false);
        }

        // MP4/M4V: a top-level ftyp (or legacy moov/mdat/free/wide with no ftyp) atom at offset 0.
        if (read >= 8)
        {
            // In an MP4 box, bytes 0–3 hold the size and bytes 4–7 the type.
            var atom = System.Text.Encoding.ASCII.GetString(header.Slice(4, 4));
            if (atom is "ftyp" or "moov" or "mdat" or "free" or "wide")
            {
                return await Mp4Indexer.IndexAsync(stream, ct).ConfigureAwait(false);
            }
        }

        // MPEG-TS/M2TS: sync byte 0x47 repeating at a fixed stride.
        if (MpegTsIndexer.DetectStride(header) != 0)
        {
            return await MpegTsIndexer.IndexAsync(stream, ct).ConfigureAwait(false);
        }

        // As with short files, zero duration makes the planner return the whole file.
        return new MediaIndex(ContainerKind.Unknown, TimeSpan.Zero, fileSize, false, Array.Empty<CuePoint>(), Array.Empty<ByteRange>());
    }
}
