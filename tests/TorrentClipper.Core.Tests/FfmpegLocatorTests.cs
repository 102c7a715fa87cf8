/*
 * Checks the order in which ffmpeg is found: an explicit folder wins over the TVS_FFMPEG_DIR
 * environment variable, that variable is used when no folder is given, and a tool found in neither
 * place throws FileNotFoundException.
 */
using TorrentClipper.Core.Export;

namespace TorrentClipper.Core.Tests;

public sealed class FfmpegLocatorTests
{
    [Fact]
    public void Override_folder_wins_over_environment_and_missing_tool_throws()
    {
        var overrideDir = Directory.CreateTempSubdirectory("tc-ff-a-").FullName;
        var envDir = Directory.CreateTempSubdirectory("tc-ff-b-").FullName;
        // Empty placeholder files are enough for the locator to return their paths.
        File.WriteAllText(Path.Combine(overrideDir, "ffmpeg.exe"), "");
        File.WriteAllText(Path.Combine(envDir, "ffmpeg.exe"), "");
        // The environment variable is shared by the whole process, so its old value is saved and
        // put back in finally.
        var saved = Environment.GetEnvironmentVariable("TVS_FFMPEG_DIR");
        try
        {
            Environment.SetEnvironmentVariable("TVS_FFMPEG_DIR", envDir);
            Assert.Equal(Path.Combine(overrideDir, "ffmpeg.exe"), FfmpegLocator.FindFfmpeg(overrideDir));
            Assert.Equal(Path.Combine(envDir, "ffmpeg.exe"), FfmpegLocator.FindFfmpeg());
            // Only ffmpeg.exe was written, so ffprobe is found in neither folder.
            Assert.Throws<FileNotFoundException>(() => FfmpegLocator.FindFfprobe(overrideDir));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TVS_FFMPEG_DIR", saved);
        }
    }
}
