/*
 * Estimates the duration of an MPEG transport stream without indexing it: it reads up to 128 KiB
 * from the head and from the tail, detects 188- or 192-byte packets, and collects PCR base values
 * per PID in each window. The first head PCR of a PID that also has a tail PCR is paired with that
 * PID's last tail PCR and converted to time. No cues are produced, and the header range is always
 * the first 64 KiB, or the whole file if it is smaller.
 */
namespace TorrentClipper.Core.Indexing;

public static class MpegTsIndexer
{
    private const int ProbeWindowBytes = 131072;     // 128 KiB to hunt for sync + first PCR
    private const long PcrModulus = 1L << 33;        // PCR base is 33 bits

    public static async Task<MediaIndex> IndexAsync(Stream stream, CancellationToken ct = default)
    {
        if (!stream.CanSeek) throw new ArgumentException("Stream must be seekable.", nameof(stream));
        long fileSize = stream.Length;
        // Fewer than three packets cannot pass the three-sync-byte check, so an empty index is
        // returned.
        if (fileSize < 188 * 3) return new MediaIndex(ContainerKind.MpegTs, TimeSpan.Zero, fileSize, false, [], []);

        // Probe the head for sync + first PCR.
        int probeBytes = (int)Math.Min(ProbeWindowBytes, fileSize);
        byte[] headBuf = new byte[probeBytes];
        stream.Seek(0, SeekOrigin.Begin);
        int headLen = await MkvIndexer.ReadFullAsync(stream, headBuf, ct).ConfigureAwait(false);

        int stride = DetectStride(headBuf.AsSpan(0, headLen));
        if (stride == 0)
            return new MediaIndex(ContainerKind.MpegTs, TimeSpan.Zero, fileSize, false, [], []);

        var firstPcrs = ExtractPcrs(headBuf.AsSpan(0, headLen), stride, takeFirst: true);

        // Probe the tail for the last PCR.
        byte[] tailBuf;
        int tailLen;
        // When the file fits in one window, the head buffer doubles as the tail.
        if (fileSize <= ProbeWindowBytes)
        {
            tailBuf = headBuf;
            tailLen = headLen;
        }
        else
        {
            int tailBytes = (int)Math.Min(ProbeWindowBytes, fileSize);
            tailBuf = new byte[tailBytes];
            stream.Seek(fileSize - tailBytes, SeekOrigin.Begin);
            tailLen = await MkvIndexer.ReadFullAsync(stream, tailBuf, ct).ConfigureAwait(false);
        }
        var lastPcrs = ExtractPcrs(tailBuf.AsSpan(0, tailLen), stride, takeFirst: false);

        TimeSpan duration = TimeSpan.Zero;
        // PIDs are tried in the dictionary's enumeration order, and the first match found sets the
        // duration.
        foreach (var (pid, first) in firstPcrs)
        {
            if (lastPcrs.TryGetValue(pid, out long last))
            {
                duration = ComputePcrDuration(first, last);
                break;
            }
        }

        var headerRanges = new List<ByteRange>
        {
            new(0, Math.Min(fileSize - 1, 65535))
        };
        return new MediaIndex(ContainerKind.MpegTs, duration, fileSize, false, [], headerRanges);
    }

    public static TimeSpan ComputePcrDuration(long startPcr90kHz, long endPcr90kHz)
    {
        // Masking to 33 bits handles wraparound: start 2^33 − 90000 and end 90000 give a delta of
        // 180000, which is 2 seconds at 90 kHz.
        long delta = (endPcr90kHz - startPcr90kHz) & (PcrModulus - 1);
        return TimeSpan.FromSeconds(delta / 90000.0);
    }

    internal static int DetectStride(ReadOnlySpan<byte> data)
    {
        foreach (int stride in new[] { 188, 192 })
        {
            if (FindSyncOffset(data, stride) >= 0) return stride;
        }
        return 0;
    }

    private static int FindSyncOffset(ReadOnlySpan<byte> data, int stride)
    {
        // A sync offset is accepted only when three bytes one stride apart are all 0x47, and it is
        // searched for within the first stride bytes; for 192-byte packets the sync byte follows a
        // 4-byte prefix.
        int max = Math.Min(stride, data.Length - stride * 3);
        for (int i = 0; i < max; i++)
        {
            int start = stride == 192 ? i + 4 : i;
            if (start + stride * 2 >= data.Length) break;
            if (data[start] == 0x47 && data[start + stride] == 0x47 && data[start + stride * 2] == 0x47)
                return start;
        }
        return -1;
    }

    /// <summary>Scans a buffer for PCRs, returning one entry per PID: the first PCR seen when takeFirst is set, otherwise the last.</summary>
    private static Dictionary<int, long> ExtractPcrs(ReadOnlySpan<byte> data, int stride, bool takeFirst)
    {
        var pcrs = new Dictionary<int, long>();
        int start = FindSyncOffset(data, stride);
        if (start < 0) return pcrs;

        for (int pos = start; pos + 188 <= data.Length; pos += stride)
        {
            if (data[pos] != 0x47)
            {
                int re = FindSyncOffset(data.Slice(pos), stride);
                if (re < 0) break;
                // Jumps to the resynchronised packet; subtracting stride cancels the loop's
                // increment.
                pos += re - stride;
                continue;
            }

            // The PID is 13 bits; adaptation field control bit 0x2 marks an adaptation field,
            // which needs at least 7 bytes to hold its flags and a PCR.
            int pid = ((data[pos + 1] & 0x1F) << 8) | data[pos + 2];
            int afc = (data[pos + 3] >> 4) & 0x3;
            if ((afc & 0x2) == 0) continue; // no adaptation field
            int afLen = data[pos + 4];
            if (afLen < 7 || pos + 5 + afLen > pos + 188) continue;
            bool pcrFlag = (data[pos + 5] & 0x10) != 0;
            if (!pcrFlag) continue;

            // The 33-bit PCR base spans four full bytes plus the top bit of the fifth; the 9-bit
            // extension is ignored.
            long pcrBase = ((long)data[pos + 6] << 25)
                         | ((long)data[pos + 7] << 17)
                         | ((long)data[pos + 8] << 9)
                         | ((long)data[pos + 9] << 1)
                         | ((long)data[pos + 10] >> 7);

            if (takeFirst) pcrs.TryAdd(pid, pcrBase);
            else pcrs[pid] = pcrBase;
        }

        return pcrs;
    }
}
