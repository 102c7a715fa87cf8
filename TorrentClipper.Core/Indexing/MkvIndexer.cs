/*
 * Builds a MediaIndex for a Matroska stream without loading the whole file. IndexAsync reads a
 * head probe, walks the top-level elements after the Segment header, and notes where Info, Tracks
 * and Cues live, either inline or through SeekHead entries. It then seeks to any of those elements
 * it has not yet decoded. The Parse helpers decode payload spans into ref variables or into a
 * list, and they all share TryReadElementHeader and TryReadVint for EBML IDs and sizes. SeekHead
 * and Cues positions are relative to the first byte of Segment data, so segmentDataOffset is added
 * before any seek.
 */
using System.Buffers.Binary;

namespace TorrentClipper.Core.Indexing;

/// <summary>
/// Matroska (MKV/WebM) indexer. EBML is variable-length, so we parse directly with bounded seeks rather
/// than requiring the whole file in memory. We read the first 64 KB of the file (for EBML header + SeekHead +
/// Info + Tracks), around the SeekHead's Cues pointer (for the Cues element itself), and stop parsing Cues
/// once we have all CuePoints — without ever materialising the entire file.
///
/// Majority real-world MKV files have the Cues element near the END of the file (after all Cluster data).
/// We therefore use the SeekHead to locate it directly rather than assuming head-heavy layout.
/// </summary>
public static class MkvIndexer
{
    // Element IDs (EBML encoding, value is the raw byte sequence joined into a ulong)
    private const ulong IdEbml = 0x1A45_DFA3UL;
    private const ulong IdSegment = 0x1853_8067UL;
    private const ulong IdSeekHead = 0x114D_9B74UL;
    private const ulong IdSeek = 0x4DBBUL;
    private const ulong IdSeekId = 0x53ABUL;
    private const ulong IdSeekPosition = 0x53ACUL;
    private const ulong IdInfo = 0x1549_A966UL;
    private const ulong IdTimestampScale = 0x002A_D7B1UL;
    private const ulong IdDuration = 0x0000_4489UL;
    private const ulong IdTracks = 0x1654_AE6BUL;
    private const ulong IdTrackEntry = 0x00AEUL;
    private const ulong IdTrackNumber = 0x00D7UL;
    private const ulong IdTrackType = 0x0083UL;
    private const ulong IdCluster = 0x1F43_B675UL;
    private const ulong IdCues = 0x1C53_BB6BUL;
    private const ulong IdCuePoint = 0x00BBUL;
    private const ulong IdCueTime = 0x00B3UL;
    private const ulong IdCueTrackPositions = 0x00B7UL;
    private const ulong IdCueTrack = 0x00F7UL;
    private const ulong IdCueClusterPosition = 0x00F1UL;

    /// <summary>Bytes read from the start of the file for the initial header probe.</summary>
    private const int InitialProbeBytes = 64 * 1024;

    /// <summary>Safety limit on bytes read for Cues element payload.</summary>
    private const int MaxCuesBytes = 8 * 1024 * 1024;

    public static async Task<MediaIndex> IndexAsync(Stream stream, CancellationToken ct = default)
    {
        // Seeking is required because the method reads Length and moves the stream position for
        // every element fetch.
        if (!stream.CanSeek) throw new ArgumentException("Stream must be seekable.", nameof(stream));

        var fileSize = stream.Length;
        // Inputs under 16 bytes give an index with zero duration, no cue points, no header ranges
        // and the flag false.
        if (fileSize < 16)
            return new MediaIndex(ContainerKind.Mkv, TimeSpan.Zero, fileSize, false, Array.Empty<CuePoint>(), Array.Empty<ByteRange>());

        // The probe covers the smaller of 64 KB and the file size, so a 10 KB file is read whole.
        var probeLength = (int)Math.Min(InitialProbeBytes, fileSize);
        var headBuf = new byte[probeLength];
        stream.Seek(0, SeekOrigin.Begin);
        var headLen = await ReadFullAsync(stream, headBuf, ct).ConfigureAwait(false);
        if (headLen < 8)
            return new MediaIndex(ContainerKind.Mkv, TimeSpan.Zero, fileSize, false, Array.Empty<CuePoint>(), Array.Empty<ByteRange>());

        // EBML header
        var pos = 0;
        // The first element must carry the EBML header ID. Otherwise the data is not treated as
        // Matroska and an empty index is returned.
        if (!TryReadElementHeader(headBuf.AsSpan(0, headLen), ref pos, out var headId, out var headSize, out _) ||
            headId != IdEbml)
            return new MediaIndex(ContainerKind.Mkv, TimeSpan.Zero, fileSize, false, Array.Empty<CuePoint>(), Array.Empty<ByteRange>());
        // Skips the EBML header payload. For example, a size of 35 moves pos forward 35 bytes. The
        // clamp keeps pos inside the probe when the size is too large.
        pos += (int)Math.Clamp(headSize, 0, headLen - pos);

        // Segment element
        if (!TryReadElementHeader(headBuf.AsSpan(0, headLen), ref pos, out var segId, out var segSize, out _) ||
            segId != IdSegment)
            return new MediaIndex(ContainerKind.Mkv, TimeSpan.Zero, fileSize, false, Array.Empty<CuePoint>(), Array.Empty<ByteRange>());

        // The probe starts at file offset 0, so this buffer index is also the absolute file offset
        // where Segment data begins. Every relative position below is added to it.
        var segmentDataOffset = pos;

        // Parse the first 64 KB for SeekHead, Info, Tracks.
        long? infoPos = null, tracksSeekPos = null, cuesSeekPos = null;
        var infoParsed = false;
        var tracksParsed = false;
        ulong? videoTrackNumber = null;
        // The default scale of 1,000,000 ns per tick applies when Info has no TimestampScale.
        long timestampScaleNs = 1_000_000;
        double? rawDuration = null;

        // Track where we found the Cluster element so we know where the header ends.
        var headerEndByte = Math.Min(fileSize - 1, headLen - 1);

        var elPos = pos;
        while (elPos < headLen)
        {
            var saved = elPos;
            // A zero byte or a header cut off at the end of the probe ends the walk.
            if (!TryReadElementHeader(headBuf.AsSpan(0, headLen), ref elPos, out var eid, out var esize, out var unknownSize))
                break;

            if (eid == IdCluster)
            {
                // The first Cluster starts the media data, so the header ends one byte before it
                // and scanning stops.
                headerEndByte = Math.Max(0, saved - 1);
                break;
            }

            // When an element has unknown size or runs past the probe, its start is recorded
            // relative to the segment for a later fetch. The walk stops because the next element's
            // start cannot be known.
            if (unknownSize || esize < 0 || esize > headLen - elPos)
            {
                // This element extends beyond what we've loaded. If it's INFO, TRACKS, or CUES, we will
                // fetch it separately below.
                if (eid == IdInfo && infoPos is null) infoPos = saved - segmentDataOffset;
                else if (eid == IdTracks && tracksSeekPos is null) tracksSeekPos = saved - segmentDataOffset;
                else if (eid == IdCues && cuesSeekPos is null) cuesSeekPos = saved - segmentDataOffset;
                break;
            }

            // This slice is in bounds because the previous check ensured esize fits in the bytes
            // left in the probe.
            var payload = headBuf.AsSpan(elPos, (int)esize);

            if (eid == IdSeekHead)
            {
                // The SeekHead fills only positions that are still null, so elements already found
                // inline keep their positions.
                ParseSeekHead(payload, ref infoPos, ref tracksSeekPos, ref cuesSeekPos);
            }
            else if (eid == IdInfo)
            {
                ParseInfo(payload, ref timestampScaleNs, ref rawDuration);
                infoParsed = true;
            }
            else if (eid == IdTracks)
            {
                // The ??= keeps the first video track found if several Tracks elements appear.
                videoTrackNumber ??= FindVideoTrackNumber(payload);
                tracksParsed = true;
            }
            else if (eid == IdCues)
            {
                // Cues near the start — rare but possible in well-optimised files.
                cuesSeekPos ??= saved - segmentDataOffset;
            }

            elPos += (int)esize;
        }

        // Build header ranges: the head buffer (EBML + SeekHead + Info + Tracks).
        var headerRanges = new List<ByteRange>
        {
            new(0, Math.Clamp(headerEndByte, 0, fileSize - 1))
        };

        // Parse INFO if SeekHead told us where it is and we haven't gotten it from the head probe.
        if (!infoParsed && infoPos.HasValue)
        {
            var absInfo = segmentDataOffset + infoPos.Value;
            // Info is fetched with a 64 KB cap, and Tracks below with 1 MB. Larger elements make
            // the fetch return null, so they are skipped.
            var rangeBytes = await ReadElementPayloadWithSpanAsync(stream, absInfo, IdInfo, InitialProbeBytes, ct).ConfigureAwait(false);
            if (rangeBytes.Data is not null)
            {
                ParseInfo(rangeBytes.Data, ref timestampScaleNs, ref rawDuration);
                // TotalSize counts the header plus the payload bytes read, so this is the last
                // byte of the element, clamped to the end of the file.
                var infoEnd = Math.Min(fileSize - 1, absInfo + rangeBytes.TotalSize - 1);
                // Only the part beyond the head range is added, so bytes already covered by the
                // head range are not listed again.
                if (infoEnd >= absInfo && infoEnd > headerEndByte)
                    headerRanges.Add(new ByteRange(Math.Max(absInfo, headerEndByte + 1), infoEnd));
            }
        }

        // Parse TRACKS if SeekHead told us where it is (and we need the video track number).
        if (!tracksParsed && tracksSeekPos.HasValue)
        {
            var absTracks = segmentDataOffset + tracksSeekPos.Value;
            var rangeBytes = await ReadElementPayloadWithSpanAsync(stream, absTracks, IdTracks, 1 * 1024 * 1024, ct).ConfigureAwait(false);
            if (rangeBytes.Data is not null)
            {
                // When Tracks comes from the fetch, the video track number is known before
                // ParseCues runs, so cue filtering can use it.
                videoTrackNumber ??= FindVideoTrackNumber(rangeBytes.Data);
                var tracksEnd = Math.Min(fileSize - 1, absTracks + rangeBytes.TotalSize - 1);
                if (tracksEnd >= absTracks && tracksEnd > headerEndByte)
                    headerRanges.Add(new ByteRange(Math.Max(absTracks, headerEndByte + 1), tracksEnd));
            }
        }

        // ----- Parse Cues element -----
        var cues = new List<CuePoint>();

        if (cuesSeekPos.HasValue)
        {
            var absCues = segmentDataOffset + cuesSeekPos.Value;
            // A SeekHead position that points outside the file is ignored, and the index then has
            // no cue points.
            if (absCues >= 0 && absCues < fileSize)
            {
                // A Cues element larger than 8 MB makes the fetch return null, so no cue points
                // are produced.
                var rangeBytes = await ReadElementPayloadWithSpanAsync(stream, absCues, IdCues, MaxCuesBytes, ct).ConfigureAwait(false);
                if (rangeBytes.Data is not null)
                {
                    ParseCues(rangeBytes.Data, segmentDataOffset, timestampScaleNs, videoTrackNumber, cues);

                    var cuesEnd = Math.Min(fileSize - 1, absCues + rangeBytes.TotalSize - 1);
                    // Unlike the Info and Tracks ranges, the Cues range is added in full, even
                    // when it overlaps the head range.
                    if (cuesEnd >= absCues)
                        headerRanges.Add(new ByteRange(absCues, cuesEnd));
                }
            }
        }

        // Sorting is by time only. The dedupe below keeps the smallest offset per time, so the
        // order among equal times does not affect the result.
        cues.Sort((a, b) => a.Time.CompareTo(b.Time));

        // De-dupe: keep the earliest ByteOffset per CueTime.
        var deduped = new List<CuePoint>(cues.Count);
        foreach (var cp in cues)
        {
            // Equal times are collapsed to the smallest offset. For example, (10 s, 900) followed
            // by (10 s, 700) leaves (10 s, 700).
            if (deduped.Count == 0 || deduped[^1].Time != cp.Time)
                deduped.Add(cp);
            else if (cp.ByteOffset < deduped[^1].ByteOffset)
                deduped[^1] = cp;
        }

        // Duration is counted in timestamp-scale ticks. For example, 120000.0 × 1,000,000 / 1e9
        // gives 120 s. When Duration is missing or not positive, the last cue time is used, or
        // zero if there are no cues.
        var dur = rawDuration is > 0
            ? TimeSpan.FromSeconds(rawDuration.Value * timestampScaleNs / 1e9)
            : (deduped.Count > 0 ? deduped[^1].Time : TimeSpan.Zero);

        return new MediaIndex(ContainerKind.Mkv, dur, fileSize, deduped.Count > 0, deduped, headerRanges);
    }

    // ---- SeekHead ---------------------------------------------------------------

    private static void ParseSeekHead(ReadOnlySpan<byte> data, ref long? infoPos, ref long? tracksPos, ref long? cuesPos)
    {
        // Each Seek holds a SeekID and a SeekPosition. The ID is compared with the raw element
        // IDs, which keep their marker bits.
        var pos = 0;
        while (pos < data.Length)
        {
            // Unknown-size or overrunning entries stop the scan, because their end cannot be
            // located within the span.
            if (!TryReadElementHeader(data, ref pos, out var eid, out var esize, out var unknownSize) || unknownSize || esize < 0 || esize > data.Length - pos)
                break;

            if (eid == IdSeek)
            {
                ulong? seekId = null;
                long? seekPos = null;
                var sSeek = pos;
                var eSeek = pos + (int)esize;
                while (sSeek < eSeek)
                {
                    // The children of a Seek are bounded by eSeek, so a malformed child cannot
                    // read into the next Seek.
                    if (!TryReadElementHeader(data, ref sSeek, out var sid, out var ssize, out var sus) || sus || ssize < 0 || ssize > eSeek - sSeek)
                        break;

                    var sval = data.Slice(sSeek, (int)ssize);
                    if (sid == IdSeekId && ssize is >= 1 and <= 8)
                        seekId = ReadBigEndianUInt(sval);
                    else if (sid == IdSeekPosition && ssize is >= 1 and <= 8)
                        seekPos = (long)ReadBigEndianUInt(sval);

                    sSeek += (int)ssize;
                }

                // A position is stored only when both the ID and the position were present. The
                // ??= makes the first matching entry win.
                if (seekId == IdInfo && seekPos.HasValue) infoPos ??= seekPos;
                else if (seekId == IdTracks && seekPos.HasValue) tracksPos ??= seekPos;
                else if (seekId == IdCues && seekPos.HasValue) cuesPos ??= seekPos;
            }

            pos += (int)esize;
        }
    }

    // ---- Info element --------------------------------------------------------------

    private static void ParseInfo(ReadOnlySpan<byte> data, ref long timestampScaleNs, ref double? duration)
    {
        var pos = 0;
        while (pos < data.Length)
        {
            // An unknown size comes back as -1 and fails the esize < 0 check, which ends the loop.
            if (!TryReadElementHeader(data, ref pos, out var eid, out var esize, out _) || esize < 0 || pos + esize > data.Length)
                break;

            var value = data.Slice(pos, (int)esize);
            // TimestampScale is an unsigned integer of 1 to 8 bytes. Other sizes leave the
            // existing value unchanged.
            if (eid == IdTimestampScale && esize is >= 1 and <= 8) timestampScaleNs = (long)ReadBigEndianUInt(value);
            else if (eid == IdDuration)
            {
                // Duration is a big-endian float of 4 or 8 bytes. Any other size leaves it null.
                if (esize == 4) duration = BinaryPrimitives.ReadSingleBigEndian(value);
                else if (esize == 8) duration = BinaryPrimitives.ReadDoubleBigEndian(value);
            }
            pos += (int)esize;
        }
    }

    /// <summary>Returns the TrackNumber of the first Video track, or null if none found.</summary>
    private static ulong? FindVideoTrackNumber(ReadOnlySpan<byte> data)
    {
        var pos = 0;
        while (pos < data.Length)
        {
            if (!TryReadElementHeader(data, ref pos, out var eid, out var esize, out _) || esize < 0 || pos + esize > data.Length)
                break;

            // Within a TrackEntry, a later TrackNumber or TrackType child overwrites an earlier
            // one. Scanning stops at the first entry that qualifies.
            if (eid == IdTrackEntry)
            {
                ulong? track = null, type = null;
                var s = pos;
                var e = pos + (int)esize;
                while (s < e)
                {
                    if (!TryReadElementHeader(data, ref s, out var sid, out var ssize, out _) || ssize < 0 || s + ssize > e)
                        break;
                    var sval = data.Slice(s, (int)ssize);
                    if (sid == IdTrackNumber && ssize is >= 1 and <= 8) track = ReadBigEndianUInt(sval);
                    else if (sid == IdTrackType && ssize is >= 1 and <= 8) type = ReadBigEndianUInt(sval);
                    s += (int)ssize;
                }
                // TrackType 1 = Video.
                if (type == 1 && track is not null) return track;
            }
            pos += (int)esize;
        }
        return null;
    }

    // ---- Cues element --------------------------------------------------------------

    private static void ParseCues(ReadOnlySpan<byte> data, long segmentDataOffset, long timestampScaleNs,
                                  ulong? videoTrackNumber, List<CuePoint> output)
    {
        var pos = 0;
        while (pos < data.Length)
        {
            // Each CuePoint becomes at most one output entry. Elements that are not CuePoints are
            // skipped by their size.
            if (!TryReadElementHeader(data, ref pos, out var eid, out var esize, out _) || esize < 0 || pos + esize > data.Length)
                break;

            if (eid == IdCuePoint)
            {
                ulong? cueTime = null;
                long? chosenClusterPos = null;
                {
                    var s = pos;
                    var e = pos + (int)esize;
                    while (s < e)
                    {
                        if (!TryReadElementHeader(data, ref s, out var sid, out var ssize, out _) || ssize < 0 || s + ssize > e)
                            break;

                        var sval = data.Slice(s, (int)ssize);
                        if (sid == IdCueTime && ssize is >= 1 and <= 8)
                        {
                            cueTime = ReadBigEndianUInt(sval);
                        }
                        else if (sid == IdCueTrackPositions)
                        {
                            ulong? trackNumber = null;
                            long? clusterPos = null;
                            var t = 0;
                            while (t < sval.Length)
                            {
                                if (!TryReadElementHeader(sval, ref t, out var tid, out var tsize, out _) || tsize < 0 || t + tsize > sval.Length)
                                    break;
                                var tval = sval.Slice(t, (int)tsize);
                                if (tid == IdCueTrack && tsize is >= 1 and <= 8) trackNumber = ReadBigEndianUInt(tval);
                                else if (tid == IdCueClusterPosition && tsize is >= 1 and <= 8) clusterPos = (long)ReadBigEndianUInt(tval);
                                t += (int)tsize;
                            }

                            // A position qualifies unless both the video track number and the
                            // CueTrack are known and they differ. So with no video track, every
                            // track counts. Among qualifying positions, the smallest wins.
                            if (clusterPos is not null &&
                                !(videoTrackNumber.HasValue && trackNumber is not null && trackNumber.Value != videoTrackNumber.Value) &&
                                (chosenClusterPos is null || clusterPos.Value < chosenClusterPos.Value))
                                chosenClusterPos = clusterPos.Value;
                        }
                        s += (int)ssize;
                    }
                }

                if (cueTime is not null && chosenClusterPos is not null)
                {
                    // CueTime is counted in timestamp-scale ticks. For example, 5000 ticks ×
                    // 1,000,000 ns / 1e9 gives 5 s.
                    var time = TimeSpan.FromSeconds(cueTime.Value * (double)timestampScaleNs / 1e9);
                    // CueClusterPosition is relative to the segment, so adding segmentDataOffset
                    // turns it into an absolute file offset.
                    output.Add(new CuePoint(time, segmentDataOffset + chosenClusterPos.Value));
                }
            }

            pos += (int)esize;
        }
    }

    // ---- Element payload reader ----------------------------------------------------

    /// <summary>Reads an element's payload bytes from <paramref name="offset"/>, parsing its header first.</summary>
    private static async Task<byte[]?> ReadElementPayloadAsync(Stream stream, long offset, ulong expectedId, int maxBytes, CancellationToken ct)
    {
        return (await ReadElementPayloadWithSpanAsync(stream, offset, expectedId, maxBytes, ct).ConfigureAwait(false)).Data;
    }

    /// <summary>
    /// Returns the payload and the total element length (header plus payload read), or (null, 0) on
    /// any rejection.
    /// </summary>
    private static async Task<(byte[]? Data, long TotalSize)> ReadElementPayloadWithSpanAsync(
        Stream stream, long offset, ulong expectedId, int maxBytes, CancellationToken ct)
    {
        // Read element header (up to 12 bytes for ID + size) from the absolute file offset.
        if (offset < 0 || offset >= stream.Length) return (null, 0);
        stream.Seek(offset, SeekOrigin.Begin);
        // Sixteen bytes cover the widest ID and size vints, which are 8 bytes each. Less is read
        // near the end of the file.
        var hdr = new byte[Math.Min(16, stream.Length - offset)];
        var n = await ReadFullAsync(stream, hdr, ct).ConfigureAwait(false);
        var pos = 0;
        // The fetch is rejected on an ID mismatch, an unknown size, an empty payload or a size
        // above maxBytes. So a stale or wrong SeekHead position yields null instead of a misparse.
        if (!TryReadElementHeader(hdr.AsSpan(0, n), ref pos, out var id, out var size, out var unknown) || id != expectedId || unknown || size <= 0 || size > maxBytes)
            return (null, 0);

        var remaining = stream.Length - (offset + pos);
        // Because size is at most maxBytes, the cast to int cannot overflow. The read is also
        // capped at the bytes left in the file.
        var toRead = (int)Math.Min(size, remaining);
        if (toRead <= 0) return (null, 0);

        var payload = new byte[toRead];
        stream.Seek(offset + pos, SeekOrigin.Begin);
        var payloadRead = await ReadFullAsync(stream, payload, ct).ConfigureAwait(false);
        // If the stream ends early, the buffer is shrunk so callers parse only bytes that were
        // actually read.
        if (payloadRead < toRead) Array.Resize(ref payload, payloadRead);
        return (payload, pos + payloadRead);
    }

    // ---- EBML primitives -----------------------------------------------------------

    private static bool TryReadElementHeader(ReadOnlySpan<byte> data, ref int pos, out ulong id, out long size, out bool isUnknownSize)
    {
        // On failure, pos is restored to start, so callers can stop cleanly without skipping
        // partial bytes.
        id = 0; size = 0; isUnknownSize = false;
        var start = pos;
        if (!TryReadVint(data, ref pos, stripMarker: false, out id, out var idWidth)) { pos = start; return false; }
        if (!TryReadVint(data, ref pos, stripMarker: true, out var sizeVal, out var sizeWidth)) { pos = start; return false; }
        // A size whose value bits are all ones means unknown size. For example, the one-byte 0xFF
        // strips to 0x7F, which is (1 << 7) - 1.
        var unknownMarker = sizeVal == ((1UL << (7 * sizeWidth)) - 1);
        if (unknownMarker)
        {
            isUnknownSize = true;
            size = -1;
        }
        else
        {
            // After the marker is stripped, an 8-byte size is below 2^56, so it always fits in a
            // long.
            size = checked((long)sizeVal);
        }
        return true;
    }

    private static bool TryReadVint(ReadOnlySpan<byte> data, ref int pos, bool stripMarker, out ulong value, out int width)
    {
        value = 0; width = 0;
        if (pos >= data.Length) return false;
        var first = data[pos];
        // A zero first byte has no length marker in its first eight bits, so it cannot start a
        // valid vint.
        if (first == 0) return false;
        var mask = 0x80;
        width = 1;
        // Width is one plus the number of leading zero bits. For example, 0x42 stops at mask 0x40,
        // giving width 2.
        while (width <= 8 && (first & mask) == 0)
        {
            mask >>= 1;
            width++;
        }
        if (width > 8 || pos + width > data.Length) return false;
        // IDs keep the marker, so 1A 45 DF A3 reads as 0x1A45DFA3. Sizes drop it, so 42 10 gives
        // 0x0210, which is 528.
        value = stripMarker ? (ulong)(first & ~mask) : first;
        for (var i = 1; i < width; i++) value = (value << 8) | data[pos + i];
        pos += width;
        return true;
    }

    private static ulong ReadBigEndianUInt(ReadOnlySpan<byte> slice)
    {
        ulong result = 0;
        // Folds bytes most significant first. For example, 0F 42 40 gives 1,000,000. Every caller
        // limits slices to 1–8 bytes, so nothing is shifted out.
        foreach (var b in slice) result = (result << 8) | b;
        return result;
    }

    internal static async Task<int> ReadFullAsync(Stream stream, Memory<byte> buffer, CancellationToken ct)
    {
        var total = 0;
        // ReadAsync may return fewer bytes than asked, so the loop continues until the buffer is
        // full or a zero-length read signals end of stream. The result may then be shorter than
        // the buffer.
        while (total < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.Slice(total, buffer.Length - total), ct).ConfigureAwait(false);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}
