using System.Collections.Generic;
using System;

namespace TorrentClipper.Core.Indexing;

/// <summary>
/// The planner's answer for a single clip request: which byte range of a media file to fetch (and how much
/// container header context precedes it), plus the keyframe-accurate start the requested start timestamp snapped
/// back to. Everything the extractor needs is here -- it does no further seeking or media parsing of its own.
/// </summary>
public sealed record ClipBytePlan(
    TimeSpan ActualKeyframeStart,
    long StartByte,
    long EndByte,
    IReadOnlyList<ByteRange> RequiredHeaderRanges,
    bool IsExact);
