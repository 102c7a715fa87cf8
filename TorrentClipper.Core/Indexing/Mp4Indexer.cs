/*
 * Builds a MediaIndex for an MP4 or ISO base media file by walking its top-level boxes from a
 * seekable stream, recording the byte ranges of ftyp and moov, and reading only the moov payload
 * into memory. ParseMoov then splits that payload with EnumerateBoxes, takes the duration from
 * mvhd, and for each trak uses TryParseMediaTrack and ParseStbl to turn the sample tables into
 * time-to-byte-offset cue points. Video tracks yield one cue per sync sample, while sound,
 * subtitle and text tracks yield one cue per chunk; those chunk cues are used only to move video
 * cue offsets earlier. All parsing works on in-memory spans and stops at the first malformed box
 * rather than throwing.
 */
using System.Buffers.Binary;
using System.Text;

namespace TorrentClipper.Core.Indexing;

public static class Mp4Indexer
{
    /// <summary>
    /// Caps the bytes allocated for the moov payload at 64 MiB; a larger moov ends the walk and the
    /// file is indexed without cues.
    /// </summary>
    private const long MaxMoovBytes = 64L * 1024 * 1024; // refuse pathologically sized moov
    /// <summary>
    /// Bounds the top-level walk, so a file made of many tiny boxes stops after this many headers.
    /// </summary>
    private const int MaxTopLevelBoxes = 1024;

    /// <summary>
    /// Requires a seekable stream because it jumps from one box header to the next; the stream
    /// position is left wherever the last read ended.
    /// </summary>
    public static async Task<MediaIndex> IndexAsync(Stream stream, CancellationToken ct = default)
    {
        if (!stream.CanSeek) throw new ArgumentException("Stream must be seekable.", nameof(stream));
        long fileSize = stream.Length;
        // Anything under 16 bytes cannot hold a useful box header, so an empty index carrying the
        // real file size is returned.
        if (fileSize < 16) return new MediaIndex(ContainerKind.Mp4, TimeSpan.Zero, fileSize, false, [], []);

        var headerRanges = new List<ByteRange>();
        byte[]? moovPayload = null;

        // Walk top-level boxes via 8/16-byte headers only.
        byte[] hdr = new byte[16];
        long offset = 0;
        int boxCount = 0;
        // Each step reads one header and jumps by the box size; the walk ends after 1024 boxes, at
        // EOF, on a short read, or at the first box whose size is invalid.
        while (boxCount < MaxTopLevelBoxes && offset + 8 <= fileSize)
        {
            stream.Seek(offset, SeekOrigin.Begin);
            // Reads at most 16 bytes and never past EOF, so near the end only the 8-byte compact
            // header may be present.
            int need = (int)Math.Min(16, fileSize - offset);
            int got = await MkvIndexer.ReadFullAsync(stream, hdr.AsMemory(0, need), ct).ConfigureAwait(false);
            if (got < 8) break;

            uint size32 = BinaryPrimitives.ReadUInt32BigEndian(hdr.AsSpan(0, 4));
            string type = Encoding.ASCII.GetString(hdr, 4, 4);
            long headerLen = 8;
            long boxSize;
            // A 32-bit size of 1 means a 64-bit largesize follows the type, making the header 16
            // bytes; sizes above long.MaxValue stop the walk.
            if (size32 == 1)
            {
                if (got < 16) break;
                ulong big = BinaryPrimitives.ReadUInt64BigEndian(hdr.AsSpan(8, 8));
                if (big > long.MaxValue) break;
                boxSize = (long)big;
                headerLen = 16;
            }
            else if (size32 == 0)
            {
                // A size of 0 means the box runs to the end of the file.
                boxSize = fileSize - offset; // to EOF
            }
            else
            {
                boxSize = size32;
            }
            // A box smaller than its own header or reaching past EOF stops the walk; this also
            // guarantees that offset advances by at least 8 bytes each step.
            if (boxSize < headerLen || boxSize > fileSize - offset) break;

            if (type == "ftyp")
            {
                // Ranges are inclusive: a 32-byte ftyp at offset 0 yields the range 0..31.
                headerRanges.Add(new ByteRange(offset, offset + boxSize - 1));
            }
            else if (type == "moov")
            {
                long payloadLen = boxSize - headerLen;
                // An empty moov or one over MaxMoovBytes ends the walk without a payload, so no
                // cues are produced.
                if (payloadLen <= 0 || payloadLen > MaxMoovBytes) break;
                headerRanges.Add(new ByteRange(offset, offset + boxSize - 1));
                moovPayload = new byte[payloadLen];
                stream.Seek(offset + headerLen, SeekOrigin.Begin);
                int read = await MkvIndexer.ReadFullAsync(stream, moovPayload, ct).ConfigureAwait(false);
                // A full read ends the walk; on a short read the buffer is trimmed to the number
                // of bytes actually returned and parsed anyway.
                if (read >= payloadLen) break;
                Array.Resize(ref moovPayload, read);
                break; // moov payload is all we need
            }

            offset += boxSize;
            boxCount++;
        }

        // Without a moov there is no duration or cue data, but any ftyp range found so far is
        // still returned.
        if (moovPayload is null)
            return new MediaIndex(ContainerKind.Mp4, TimeSpan.Zero, fileSize, false, [], headerRanges);

        var (duration, cues) = ParseMoov(moovPayload);
        // The fourth argument is true only when at least one cue was produced.
        return new MediaIndex(ContainerKind.Mp4, duration, fileSize, cues.Count > 0, cues, headerRanges);
    }

    // ---- moov parsing ---------------------------------------------------------

    private static (TimeSpan duration, List<CuePoint> cues) ParseMoov(ReadOnlySpan<byte> moov)
    {
        // Only the direct children of moov are walked; duration comes from mvhd, and each trak
        // contributes cues according to its handler type.
        TimeSpan duration = TimeSpan.Zero;
        List<CuePoint>? videoCues = null;
        var audioCuesList = new List<List<CuePoint>>();

        foreach (var b in EnumerateBoxes(moov))
        {
            var payload = moov.Slice(b.PayloadOffset, b.PayloadLength);
            if (b.Type == "mvhd")
            {
                duration = ParseMvhd(payload);
            }
            else if (b.Type == "trak")
            {
                var (handler, cues) = TryParseMediaTrack(payload);
                if (handler == "vide")
                {
                    // The first video track that produced cues is kept, and later video tracks are
                    // ignored.
                    if (videoCues is null || videoCues.Count == 0)
                        if (cues.Count > 0) videoCues = cues;
                }
                else if (handler == "soun" || handler == "sbtl" || handler == "text")
                {
                    // Subtitle and text tracks are grouped with sound here, so all non-video chunk
                    // offsets take part in the refinement below.
                    if (cues.Count > 0) audioCuesList.Add(cues);
                }
            }
        }
        // Refine video keyframe offsets to cover any audio packet appearing earlier in file layout
        var keyframeCues = videoCues ?? new List<CuePoint>();
        // For each video keyframe, every other track is searched for the last chunk starting at or
        // before the keyframe time; if that chunk lies earlier in the file by at most 2 MiB, the
        // cue offset moves back to it. Example: a keyframe at byte 5,000,000 and an audio chunk at
        // 4,500,000 give a gap of 500,000, under 2,097,152, so the cue becomes 4,500,000.
        if (keyframeCues.Count > 0 && audioCuesList.Count > 0)
        for (int i = 0; i < keyframeCues.Count; i++)
        {
            long audioMin = keyframeCues[i].ByteOffset;
            var t = keyframeCues[i].Time;
            foreach (var track in audioCuesList)
            {
                long a = FindByteOffsetAtOrBefore(track, t);
                // Only earlier offsets count, and the smallest qualifying offset across all tracks
                // wins.
                if (a >= 0 && a < audioMin && audioMin - a <= 2L * 1024 * 1024)
                    audioMin = a;
            }
            if (audioMin != keyframeCues[i].ByteOffset)
                keyframeCues[i] = new CuePoint(t, audioMin);
        }
        return (duration, keyframeCues);
    }

    /// <summary>
    /// Binary search that relies on the track's cues being in time order, as chunk cues from
    /// ParseStbl are; it returns the ByteOffset of the last cue at or before target, or -1 when the
    /// list is empty or every cue is later. Example: times 0 s, 1 s and 2 s with target 1.5 s give
    /// index 1.
    /// </summary>
    private static long FindByteOffsetAtOrBefore(List<CuePoint> track, TimeSpan target)
    {
        int lo = 0, hi = track.Count - 1, best = -1;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (track[mid].Time <= target) { best = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return best < 0 ? -1 : track[best].ByteOffset;
    }

    private static TimeSpan ParseMvhd(ReadOnlySpan<byte> data)
    {
        // mvhd duration is in timescale units; version 0 stores 32-bit times and version 1 stores
        // 64-bit ones, while any other version or a short payload gives zero.
        if (data.Length < 20) return TimeSpan.Zero;
        byte version = data[0];
        if (version == 0 && data.Length >= 20)
        {
            // v0: version(1) flags(3) ctime(4) mtime(4) timescale(4) duration(4)
            uint ts = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(12, 4));
            uint dur = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(16, 4));
            // Example: timescale 1000 and duration 90000 give 90 seconds; a zero timescale gives
            // zero rather than dividing by it.
            return ts > 0 ? TimeSpan.FromSeconds(dur / (double)ts) : TimeSpan.Zero;
        }
        if (version == 1 && data.Length >= 32)
        {
            // In version 1 the creation and modification times are 8 bytes each, which moves
            // timescale to offset 20 and duration to offset 24.
            uint ts = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(20, 4));
            ulong dur = BinaryPrimitives.ReadUInt64BigEndian(data.Slice(24, 8));
            return ts > 0 ? TimeSpan.FromSeconds(dur / (double)ts) : TimeSpan.Zero;
        }
        return TimeSpan.Zero;
    }

    /// <summary>
    /// Descends from trak to mdia, minf and stbl and returns the handler code with the track's
    /// cues; any track lacking a timescale, a minf, or one of the four handlers returns an empty
    /// handler and no cues.
    /// </summary>
    private static (string handler, List<CuePoint> cues) TryParseMediaTrack(ReadOnlySpan<byte> trak)
    {
        foreach (var b in EnumerateBoxes(trak))
        {
            if (b.Type != "mdia") continue;
            var mdia = trak.Slice(b.PayloadOffset, b.PayloadLength);

            uint timescale = 0;
            string handler = string.Empty;
            int minfOffset = -1, minfLength = 0;
            foreach (var m in EnumerateBoxes(mdia))
            {
                var p = mdia.Slice(m.PayloadOffset, m.PayloadLength);
                if (m.Type == "mdhd") timescale = ParseMdhdTimescale(p);
                else if (m.Type == "hdlr" && p.Length >= 12) handler = Encoding.ASCII.GetString(p.Slice(8, 4));
                else if (m.Type == "minf") { minfOffset = m.PayloadOffset; minfLength = m.PayloadLength; }
            }
            if (timescale == 0 || minfOffset < 0 || (handler != "vide" && handler != "soun" && handler != "sbtl" && handler != "text"))
                return (string.Empty, new List<CuePoint>());

            var minf = mdia.Slice(minfOffset, minfLength);
            foreach (var m in EnumerateBoxes(minf))
            {
                if (m.Type != "stbl") continue;
                // Non-video tracks get one cue per chunk; video tracks get one cue per sync
                // sample.
                return (handler, ParseStbl(minf.Slice(m.PayloadOffset, m.PayloadLength), timescale, chunksOnly: handler != "vide"));
            }
        }
        return (string.Empty, new List<CuePoint>());
    }

    /// <summary>
    /// Reads the media timescale from mdhd: version 0 has 4-byte times so it sits at offset 12,
    /// version 1 has 8-byte times so it sits at offset 20, and anything else yields 0, which causes
    /// the track to be skipped.
    /// </summary>
    private static uint ParseMdhdTimescale(ReadOnlySpan<byte> data)
    {
        if (data.Length < 16) return 0;
        byte version = data[0];
        if (version == 0 && data.Length >= 16) return BinaryPrimitives.ReadUInt32BigEndian(data.Slice(12, 4));
        if (version == 1 && data.Length >= 24) return BinaryPrimitives.ReadUInt32BigEndian(data.Slice(20, 4));
        return 0;
    }

    /// <summary>Parses stts, ctts, stss, stsc, stsz, stco, co64 with bounded walking (no byte scanning).</summary>
    private static List<CuePoint> ParseStbl(ReadOnlySpan<byte> stbl, uint timescale, bool chunksOnly)
    {
        // Tables are first collected as read from the boxes and then replayed in one walk over
        // chunks; a later stco or co64 replaces the earlier offsets, while repeated stts, ctts or
        // stsc boxes append to their lists.
        List<(uint count, uint delta)> stts = new();
        List<(uint count, int offset)> ctts = new();
        // Null means no stss box was seen, in which case every sample counts as a sync sample.
        HashSet<long>? stss = null;
        List<(uint firstChunk, uint perChunk)> stsc = new();
        uint sampleSize = 0;
        uint[] sampleSizes = Array.Empty<uint>();
        long[] chunkOffsets = Array.Empty<long>();

        foreach (var b in EnumerateBoxes(stbl))
        {
            var p = stbl.Slice(b.PayloadOffset, b.PayloadLength);
            switch (b.Type)
            {
                case "stts": // version(1)+flags(3)+entry_count(4), then {count,delta}
                {
                    if (p.Length < 8) break;
                    uint n = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(4, 4));
                    int pos = 8;
                    // Entry loops stop at the declared count or when the next entry would pass the
                    // payload end, whichever comes first, so an overstated count reads only the
                    // entries actually present.
                    for (uint i = 0; i < n && pos + 8 <= p.Length; i++, pos += 8)
                        stts.Add((BinaryPrimitives.ReadUInt32BigEndian(p.Slice(pos, 4)),
                                  BinaryPrimitives.ReadUInt32BigEndian(p.Slice(pos + 4, 4))));
                    break;
                }
                case "ctts": // entries {count, offset} (offset signed in v1)
                {
                    if (p.Length < 8) break;
                    byte ver = p[0];
                    uint n = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(4, 4));
                    int pos = 8;
                    for (uint i = 0; i < n && pos + 8 <= p.Length; i++, pos += 8)
                    {
                        uint cnt = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(pos, 4));
                        // Version 0 offsets are unsigned and clamped to int.MaxValue; version 1
                        // offsets are read as signed and may be negative.
                        int off = ver == 0 ? (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(p.Slice(pos + 4, 4)))
                                           : BinaryPrimitives.ReadInt32BigEndian(p.Slice(pos + 4, 4));
                        ctts.Add((cnt, off));
                    }
                    break;
                }
                case "stss": // sync sample numbers (1-based), treated as keyframes; absent = all keyframes
                {
                    if (p.Length < 8) break;
                    uint n = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(4, 4));
                    // The initial capacity is capped at one million, so a large declared count
                    // does not preallocate beyond that.
                    stss = new HashSet<long>((int)Math.Min(n, 1_000_000));
                    int pos = 8;
                    for (uint i = 0; i < n && pos + 4 <= p.Length; i++, pos += 4)
                        stss.Add(BinaryPrimitives.ReadUInt32BigEndian(p.Slice(pos, 4)));
                    break;
                }
                case "stsc": // {firstChunk, perChunk, index}
                {
                    if (p.Length < 8) break;
                    uint n = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(4, 4));
                    int pos = 8;
                    // Only the first-chunk and samples-per-chunk fields are kept; the sample
                    // description index in each 12-byte entry is skipped.
                    for (uint i = 0; i < n && pos + 12 <= p.Length; i++, pos += 12)
                        stsc.Add((BinaryPrimitives.ReadUInt32BigEndian(p.Slice(pos, 4)),
                                  BinaryPrimitives.ReadUInt32BigEndian(p.Slice(pos + 4, 4))));
                    break;
                }
                case "stsz":
                {
                    if (p.Length < 12) break;
                    sampleSize = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(4, 4));
                    uint count = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(8, 4));
                    // A nonzero sample size means every sample has that size and no per-sample
                    // table is read.
                    if (sampleSize != 0) break;
                    int max = (p.Length - 12) / 4;
                    int n = (int)Math.Min(count, (uint)max);
                    sampleSizes = new uint[n];
                    for (int i = 0; i < n; i++)
                        sampleSizes[i] = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(12 + i * 4, 4));
                    break;
                }
                case "stco": // version(1)+flags(3)+entry_count(4) + u32 entries
                {
                    if (p.Length < 8) break;
                    // The entry count is clamped to what fits in the payload, so the loop never
                    // reads past it.
                    int n = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(p.Slice(4, 4)), (uint)((p.Length - 8) / 4));
                    chunkOffsets = new long[n];
                    for (int i = 0; i < n; i++)
                        chunkOffsets[i] = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(8 + i * 4, 4));
                    break;
                }
                // Same as stco but with 8-byte offsets; whichever of the two appears last supplies
                // chunkOffsets.
                case "co64":
                {
                    if (p.Length < 8) break;
                    int n = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(p.Slice(4, 4)), (uint)((p.Length - 8) / 8));
                    chunkOffsets = new long[n];
                    for (int i = 0; i < n; i++)
                        chunkOffsets[i] = (long)BinaryPrimitives.ReadUInt64BigEndian(p.Slice(8 + i * 8, 8));
                    break;
                }
            }
        }

        // Without chunk offsets, a chunk mapping or time-to-sample entries there is nothing to
        // map, so no cues are returned.
        if (chunkOffsets.Length == 0 || stsc.Count == 0 || stts.Count == 0)
            return new List<CuePoint>();

        // Total samples from stts (capped by sampleSizes length when sizes are per-sample)
        long totalSamples = 0;
        foreach (var (c, _) in stts) totalSamples += c;
        // With a per-sample size table the walk stops at its length: stts entries totalling 1000
        // samples with 900 listed sizes process 900 samples.
        long samplesToProcess = (sampleSize == 0 && sampleSizes.Length > 0) ? Math.Min(totalSamples, sampleSizes.Length) : totalSamples;
        if (samplesToProcess <= 0) return new List<CuePoint>();

        var cues = new List<CuePoint>();
        int sttsIdx = 0;
        // These cursors advance through the run-length stts and ctts entries one sample at a time;
        // currentChunkTimestamp is the running decode time of the next sample, in timescale units.
        uint sttsLeft = stts[0].count;
        uint sttsDelta = stts[0].delta;
        int cttsIdx = 0;
        uint cttsLeft = ctts.Count > 0 ? ctts[0].count : 0;
        long currentChunkTimestamp = 0;

        // Walk chunks as the spec describes
        int stscIdx = 0;
        long sampleNumber = 1; // 1-based as in the file
        for (int chunk = 0; chunk < chunkOffsets.Length && sampleNumber <= samplesToProcess; chunk++)
        {
            // Determine how many samples fit in this chunk
            uint firstChunkThis = (uint)(chunk + 1);
            // stsc lists runs by 1-based first chunk, so the cursor moves forward while the next
            // run starts at or before this chunk. Example: entries (1,10) and (3,5) give 10
            // samples to chunks 1 and 2 and 5 samples to chunk 3 onward.
            while (stscIdx + 1 < stsc.Count && stsc[stscIdx + 1].firstChunk <= firstChunkThis)
                stscIdx++;
            // The last chunk is trimmed so the walk never exceeds samplesToProcess.
            long samplesInChunk = Math.Min(stsc[stscIdx].perChunk, samplesToProcess - sampleNumber + 1);

            long chunkByteOffset = chunkOffsets[chunk];
            // Chunk mode records the decode time of the chunk's first sample at the chunk's start
            // offset.
            if (chunksOnly)
                cues.Add(new CuePoint(TimeSpan.FromSeconds(currentChunkTimestamp / (double)timescale), chunkByteOffset));

            for (long s = 0; s < samplesInChunk; s++)
            {
                // Composition offset for this sample
                int localOffset = 0;
                if (ctts.Count > 0)
                {
                    // Zero-count ctts entries are skipped; once all entries are used, the offset
                    // stays 0 for the remaining samples.
                    while (cttsIdx < ctts.Count && cttsLeft == 0) { cttsIdx++; if (cttsIdx < ctts.Count) cttsLeft = ctts[cttsIdx].count; }
                    if (cttsIdx < ctts.Count) { localOffset = ctts[cttsIdx].offset; cttsLeft--; }
                }
                // sampleNumber is 1-based to match stss numbering; without stss every sample
                // becomes a cue.
                if (!chunksOnly && (stss is null || stss.Contains(sampleNumber)))
                {
                    // Composition time is decode time plus the ctts offset, floored at zero when a
                    // negative offset would go below it; the cue offset is where this sample
                    // begins inside its chunk.
                    ulong localTicks = (ulong)Math.Max(0, currentChunkTimestamp + localOffset);
                    var time = TimeSpan.FromSeconds(localTicks / (double)timescale);
                    cues.Add(new CuePoint(time, chunkByteOffset));
                }

                // With no size data at all every size is 0, so all cues in a chunk share the
                // chunk's start offset.
                long size = sampleSize != 0 ? sampleSize : (sampleNumber - 1 < sampleSizes.Length ? sampleSizes[sampleNumber - 1] : 0);
                chunkByteOffset += size;

                // Advance stts
                while (sttsIdx < stts.Count && sttsLeft == 0)
                {
                    sttsIdx++;
                    if (sttsIdx < stts.Count) { sttsLeft = stts[sttsIdx].count; sttsDelta = stts[sttsIdx].delta; }
                }
                if (sttsIdx < stts.Count)
                {
                    currentChunkTimestamp += sttsDelta;
                    sttsLeft--;
                }

                sampleNumber++;
            }
        }

        return cues;
    }

    // ---- generic box walking --------------------------------------------------

    private readonly record struct BoxSpan(string Type, int PayloadOffset, int PayloadLength);

    /// <summary>
    /// Splits a buffer into its immediate child boxes using the same size rules as the top-level
    /// walk (largesize for 1, rest of buffer for 0); offsets are relative to the buffer passed in,
    /// and the first malformed header ends the list with the boxes found so far.
    /// </summary>
    private static List<BoxSpan> EnumerateBoxes(ReadOnlySpan<byte> container)
    {
        var result = new List<BoxSpan>();
        int pos = 0;
        while (pos + 8 <= container.Length)
        {
            uint s32 = BinaryPrimitives.ReadUInt32BigEndian(container.Slice(pos, 4));
            string type = Encoding.ASCII.GetString(container.Slice(pos + 4, 4));
            int headerLen = 8;
            long boxSize;
            if (s32 == 1)
            {
                if (pos + 16 > container.Length) break;
                ulong big = BinaryPrimitives.ReadUInt64BigEndian(container.Slice(pos + 8, 8));
                if (big > long.MaxValue) break;
                boxSize = (long)big;
                headerLen = 16;
            }
            else if (s32 == 0)
            {
                boxSize = container.Length - pos;
            }
            else
            {
                boxSize = s32;
            }
            // Because boxSize is at most the remaining length, the casts to int and the slices
            // built from these offsets stay within the container.
            if (boxSize < headerLen || boxSize > container.Length - pos) break;
            result.Add(new BoxSpan(type, pos + headerLen, (int)(boxSize - headerLen)));
            pos += (int)boxSize;
        }
        return result;
    }
}
