using System.Collections.Generic;
using System;
using System.Linq;

namespace TorrentClipper.Core.Indexing;

/// <summary>
/// Container-aware map of where (and when) a media file's keyframes/clusters/GOPs start, built per-container by
/// <see cref="MediaIndexer"/>. Holds enough to plan a clip fetch -- without any further probing over the
/// source -- for MKV/WebM, MP4/M4V, and MPEG-TS.
/// </summary>
public sealed class MediaIndex
{
    public ContainerKind Container { get; }
    public TimeSpan Duration { get; }
    public long FileSize { get; }

    /// <summary>
    /// True when <see cref="Cues"/> is a real per-cluster/per-keyframe index found in the file itself: clip
    /// boundaries snap to exact keyframe/cluster start times. False means the planner falls back to a
    /// duration-proportional byte estimate -- accurate within a modest margin, but not frame-exact.
    /// </summary>
    public bool IsExact { get; }

    /// <summary>Sorted ascending by <see cref="CuePoint.Time"/>.</summary>
    public IReadOnlyList<CuePoint> Cues { get; }

    /// <summary>
    /// Byte ranges of container header/metadata worth fetching before any media payload.
    /// </summary>
    public IReadOnlyList<ByteRange> HeaderRanges { get; }

    public MediaIndex(
        ContainerKind container,
        TimeSpan duration,
        long fileSize,
        bool isExact,
        IReadOnlyList<CuePoint> cues,
        IReadOnlyList<ByteRange> headerRanges)
    {
        Container = container;
        // A negative duration is stored as zero, which later sends planning to the whole-file
        // fallback.
        Duration = duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
        FileSize = fileSize;
        IsExact = isExact;
        Cues = cues;
        HeaderRanges = headerRanges;
    }

    /// <summary>
    /// Plans the minimal byte range that an ffmpeg/ffprobe invocation needs to cover <c>[start, end)</c> of this
    /// file: the container's header ranges plus the media bytes from the keyframe/cluster at or before
    /// <paramref name="start"/> through the end. <paramref name="marginBytes"/> is extra padding added on each side;
    /// when the plan falls back to a duration-proportional estimate and no margin is given, a default margin is used.
    /// </summary>
    public ClipBytePlan ResolveClipRange(TimeSpan start, TimeSpan end, long marginBytes = 0)
    {
        if (FileSize <= 0)
        {
            throw new InvalidOperationException("Cannot resolve clip range for an empty file.");
        }
        if (start < TimeSpan.Zero)
        {
            start = TimeSpan.Zero;
        }
        // Start is clamped to zero first, so any end at or before zero is rejected here.
        if (end <= start)
        {
            throw new ArgumentException("End timestamp must be greater than Start.", nameof(end));
        }
        // A zero duration means the length is unknown, so end is left unclamped.
        if (Duration > TimeSpan.Zero && end > Duration)
        {
            end = Duration;
        }

        if (IsExact && Cues.Count > 0)
        {
            TimeSpan actualStart;
            long lowerBound;

            if (start < Cues[0].Time)
            {
                // Requested start is before the first indexed keyframe:
                // fetch from right after the header to that first keyframe boundary.
                actualStart = TimeSpan.Zero;
                // A header ending at 4095 and a first cue at 10000 give lowerBound 4096. The clamp
                // keeps lowerBound below the first cue's offset.
                lowerBound = HeaderRanges.Count > 0
                    ? Math.Clamp(HeaderRanges[0].End + 1, 0, Math.Max(0, Cues[0].ByteOffset - 1))
                    : 0;
            }
            else
            {
                // Snap the start to the nearest keyframe at or before the requested time -- -c copy can't cut
                // mid-GOP and produce a playable file.
                var lower = FindLastCueAtOrBefore(start);
                // FindLastCueAtOrBefore cannot fall back to its default 0 here, because start is
                // at least Cues[0].Time.
                actualStart = Cues[lower].Time;
                lowerBound = Cues[lower].ByteOffset;
            }

            // Example: cues at 0/10/20/30 s with offsets 1000/5000/9000/13000, start 12 s, end 25
            // s. That gives lower cue 5000, upperNeighbor index 3, upperBound 9000 and endByte
            // 12999.
            var upperNeighbor = FindFirstCueAfter(end);
            // upperBound never drops below lowerBound. The loop that follows skips cues whose
            // offset is not beyond it, so the range ends just before a cue placed later in the
            // file.
            var upperBound = upperNeighbor > 0
                ? Math.Max(lowerBound, Cues[upperNeighbor - 1].ByteOffset)
                : lowerBound;

            // If no cue lies strictly between lowerBound and upperBound, the requested range still can't be
            // empty -- extend through the end (or the next cue after it).
            while (upperNeighbor < Cues.Count && Cues[upperNeighbor].ByteOffset <= upperBound)
            {
                upperNeighbor++;
            }

            var startByte = Math.Clamp(lowerBound - marginBytes, 0, FileSize - 1);
            // endByte is clamped to at least startByte so the range never inverts. With no cue
            // after end, the fetch runs to the last byte.
            var endByte = upperNeighbor < Cues.Count
                ? Math.Clamp(Cues[upperNeighbor].ByteOffset - 1 + marginBytes, startByte, FileSize - 1)
                : FileSize - 1;
            return new ClipBytePlan(actualStart, startByte, endByte, HeaderRanges, IsExact: true);
        }

        // Duration-proportional fallback. Assumes the media payload starts right after the header and is roughly
        // proportional to duration; applying a margin reduces the risk of landing before the true keyframe at the
        // cost of a slightly larger fetch.
        if (Duration <= TimeSpan.Zero)
        {
            return new ClipBytePlan(start, 0, FileSize - 1, HeaderRanges, IsExact: false);
        }

        // Both fractions stay within [0, 1], and endFrac is never below startFrac.
        var startFrac = Math.Clamp(start.TotalSeconds / Duration.TotalSeconds, 0.0, 1.0);
        var endFrac = Math.Clamp(end.TotalSeconds / Duration.TotalSeconds, startFrac, 1.0);
        var payloadStart = HeaderRanges.Count > 0 ? Math.Min(FileSize - 1, HeaderRanges[0].End + 1) : 0;
        // The payload length in bytes is at least 1.
        var payloadLength = Math.Max(1, FileSize - payloadStart);
        // The default margin is 5% of the payload, capped at 512 KiB.
        var effectiveMargin = marginBytes > 0 ? marginBytes : Math.Min(512 * 1024, payloadLength / 20);

        // Example: payloadStart 1000, payloadLength 10,000,000, duration 100 s, clip 20–30 s. The
        // margin is 500,000, giving a range of 1,501,000 to 3,501,000.
        var estimatedStart = Math.Clamp(payloadStart + (long)(startFrac * payloadLength) - effectiveMargin, 0, FileSize - 1);
        var estimatedEnd = Math.Clamp(payloadStart + (long)(endFrac * payloadLength) + effectiveMargin, estimatedStart, FileSize - 1);
        return new ClipBytePlan(start, estimatedStart, estimatedEnd, HeaderRanges, IsExact: false);
    }

    /// <summary>Index of the last cue whose <see cref="CuePoint.Time"/> is &lt;= <paramref name="target"/> (0 if none).</summary>
    private int FindLastCueAtOrBefore(TimeSpan target)
    {
        // The search relies on Cues being sorted ascending by time, which the constructor does not
        // check.
        int lo = 0, hi = Cues.Count - 1, answer = 0;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (Cues[mid].Time <= target)
            {
                answer = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return answer;
    }

    /// <summary>Index of the first cue whose <see cref="CuePoint.Time"/> is strictly after <paramref name="target"/> (<see cref="Cues"/>.Count if none).</summary>
    private int FindFirstCueAfter(TimeSpan target)
    {
        // The search returns Cues.Count when every cue is at or before target.
        int lo = 0, hi = Cues.Count - 1, answer = Cues.Count;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (Cues[mid].Time > target)
            {
                answer = mid;
                hi = mid - 1;
            }
            else
            {
                lo = mid + 1;
            }
        }
        return answer;
    }
}
