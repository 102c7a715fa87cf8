/*
 * Indexes generated sample media and checks container detection, keyframe cues, duration and
 * header byte ranges. It also checks how a time range becomes a byte plan: exact and snapped to a
 * keyframe when cues exist, estimated from duration for MPEG-TS, and the whole file for an unknown
 * format.
 */
using TorrentClipper.Core.Indexing;

namespace TorrentClipper.Core.Tests;

public sealed class IndexingTests
{
    private static async Task<MediaIndex> Index(string path)
    {
        // The read-only stream is disposed once indexing returns.
        await using var fs = File.OpenRead(path);
        return await MediaIndexer.IndexAsync(fs);
    }

    [Theory]
    [InlineData("mkv", ContainerKind.Mkv)]
    [InlineData("mp4", ContainerKind.Mp4)]
    public async Task Finds_keyframe_every_two_seconds(string ext, ContainerKind kind)
    {
        var index = await Index(TestMedia.Make(ext));

        Assert.Equal(kind, index.Container);
        Assert.True(index.IsExact);
        Assert.InRange(index.Duration.TotalSeconds, 19.5, 20.5);
        var times = index.Cues.Select(c => Math.Round(c.Time.TotalSeconds)).ToArray();
        // A 20 s sample with a keyframe every 2 s gives ten cues, at 0, 2, … 18 s.
        Assert.Equal(Enumerable.Range(0, 10).Select(i => i * 2.0), times);
        // Cue byte offsets must rise strictly from one cue to the next.
        Assert.True(index.Cues.Zip(index.Cues.Skip(1)).All(p => p.First.ByteOffset < p.Second.ByteOffset));
    }

    [Fact]
    public async Task Mkv_tracks_running_past_the_head_probe_stay_in_the_header_ranges()
    {
        // A subtitle header with many styles makes Tracks about 100 KB: it starts inside the 64 KB
        // head probe and ends beyond it.
        var dir = Directory.CreateTempSubdirectory("tc-subs-").FullName;
        var ass = Path.Combine(dir, "subs.ass");
        File.WriteAllLines(ass, ["[Script Info]", "ScriptType: v4.00+", "", "[V4+ Styles]", "Format: Name, Fontname, Fontsize",
            .. Enumerable.Range(0, 4000).Select(i => $"Style: Style{i},Arial,20"),
            "", "[Events]", "Format: Layer, Start, End, Style, Text", "Dialogue: 0,0:00:00.50,0:00:01.50,Style1,Hello"]);
        var mkv = Path.Combine(dir, "subbed.mkv");
        TestMedia.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x180:rate=25", "-i", ass,
            "-t", "2", "-c:v", "libx264", "-c:s", "copy", mkv);

        var index = await Index(mkv);

        // The text is searched for as UTF-8 bytes; an offset past 64 KiB proves Tracks runs beyond
        // the head probe.
        var lastStyle = File.ReadAllBytes(mkv).AsSpan().IndexOf("Style: Style3999,"u8);
        Assert.InRange(lastStyle, 64 * 1024, long.MaxValue);
        // Range ends are inclusive, so the last style must fall inside one of them.
        Assert.Contains(index.HeaderRanges, r => r.Start <= lastStyle && lastStyle <= r.End);
    }

    [Fact]
    public async Task MpegTs_gets_duration_from_pcr_without_cues()
    {
        var index = await Index(TestMedia.Make("ts"));

        Assert.Equal(ContainerKind.MpegTs, index.Container);
        // MPEG-TS has no cues, so the index is marked inexact even though it has a duration.
        Assert.False(index.IsExact);
        Assert.Empty(index.Cues);
        Assert.InRange(index.Duration.TotalSeconds, 19.5, 20.5);
    }

    [Fact]
    public async Task Exact_plan_snaps_start_to_keyframe_at_or_before_it()
    {
        var index = await Index(TestMedia.Make("mkv"));
        // Cues are matched by rounded second, since each one sits a few ms after its even second.
        var cueAt = (int s) => index.Cues.Single(c => Math.Round(c.Time.TotalSeconds) == s);

        // The cues sit a few ms after each even second, so 13 s lies in the GOP that ends at the 14 s cue.
        var plan = index.ResolveClipRange(TimeSpan.FromSeconds(7), TimeSpan.FromSeconds(13));

        Assert.True(plan.IsExact);
        Assert.Equal(cueAt(6).Time, plan.ActualKeyframeStart);
        Assert.Equal(cueAt(6).ByteOffset, plan.StartByte);
        // The end stops one byte before the next cue, so the whole GOP holding 13 s is included.
        Assert.Equal(cueAt(14).ByteOffset - 1, plan.EndByte);
        // The plan hands back the index's own header list, the same object and not a copy.
        Assert.Same(index.HeaderRanges, plan.RequiredHeaderRanges);
    }

    [Fact]
    public async Task Plan_without_cues_estimates_from_duration()
    {
        var index = await Index(TestMedia.Make("ts"));

        var plan = index.ResolveClipRange(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));

        Assert.False(plan.IsExact);
        // Without cues there is no keyframe to snap to, so the start is the time asked for.
        Assert.Equal(TimeSpan.FromSeconds(5), plan.ActualKeyframeStart);
        // The payload after the header, cut in proportion to the duration and widened by 5 % of it.
        var payloadStart = index.HeaderRanges[0].End + 1;
        var payload = index.FileSize - payloadStart;
        var at = (double seconds) => payloadStart + (long)(seconds / index.Duration.TotalSeconds * payload);
        // For a 1,000,000-byte payload and 20 s, at(5) is payloadStart + 250000, so StartByte is
        // payloadStart + 200000 and EndByte is payloadStart + 550000.
        Assert.Equal(at(5) - payload / 20, plan.StartByte);
        Assert.Equal(at(10) + payload / 20, plan.EndByte);
    }

    [Fact]
    public async Task Unknown_format_plans_the_whole_file()
    {
        var bytes = new byte[4096];
        new Random(1).NextBytes(bytes);
        // Random data could by chance look like a known container, so byte 0 is cleared.
        bytes[0] = 0; // no sync byte, no EBML id
        var index = await MediaIndexer.IndexAsync(new MemoryStream(bytes));

        var plan = index.ResolveClipRange(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));

        Assert.Equal(ContainerKind.Unknown, index.Container);
        // The plan covers the whole 4096-byte file, from 0 to 4095 inclusive.
        Assert.Equal((0L, 4095L), (plan.StartByte, plan.EndByte));
        // A start equal to the end is rejected.
        Assert.Throws<ArgumentException>(() => index.ResolveClipRange(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)));
    }
}
