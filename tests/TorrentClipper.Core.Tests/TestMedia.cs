using System.Collections.Concurrent;
using System.Diagnostics;

namespace TorrentClipper.Core.Tests;

/// <summary>
/// Makes media files with Debian's ffmpeg: 20 s of test picture and tone at about 6 MB, a keyframe every 2 s.
/// Each container is made once per test run. x264's output depends on its thread count, which ffmpeg
/// otherwise takes from the machine's cores, so it is fixed; with 8 the first GOP is large and the
/// bitrate uneven, so a byte estimate proportional to time is well off.
/// </summary>
internal static class TestMedia
{
    private static readonly string Dir = Directory.CreateTempSubdirectory("tc-media-").FullName;
    private static readonly ConcurrentDictionary<string, Lazy<string>> Made = new();

    public static string Make(string extension) =>
        Made.GetOrAdd(extension, ext => new Lazy<string>(() =>
        {
            var path = Path.Combine(Dir, "sample." + ext);
            Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=640x360:rate=25",
                "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=44100", "-t", "20",
                "-vf", "noise=alls=30:allf=t", "-c:v", "libx264", "-threads", "8", "-preset", "ultrafast", "-b:v", "2500k", "-g", "50", "-keyint_min", "50", "-sc_threshold", "0",
                "-pix_fmt", "yuv420p", "-c:a", "aac", path);
            return path;
        })).Value;

    public static string Run(string tool, params string[] args)
    {
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{tool} failed: {stderr.Result}");
        return stdout;
    }

    public static double ProbeSeconds(string path) =>
        double.Parse(Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", path).Trim(),
            System.Globalization.CultureInfo.InvariantCulture);

    public static async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(20);
        }
    }
}
