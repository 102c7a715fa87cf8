/*
 * Resolves the full path of ffmpeg.exe or ffprobe.exe by building candidate paths in priority
 * order. It returns the first one that exists on disk, and otherwise throws FileNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorrentClipper.Core.Export;

/// <summary>
/// Locates ffmpeg.exe / ffprobe.exe by checking an ordered list of candidate
/// directories.
/// </summary>
public static class FfmpegLocator
{
    public const string DefaultFfmpegDir = @"C:\ffmpeg\bin";

    public static string FindFfmpeg(string? overrideDir = null) => FindTool("ffmpeg.exe", overrideDir);
    public static string FindFfprobe(string? overrideDir = null) => FindTool("ffprobe.exe", overrideDir);

    private static string FindTool(string exeName, string? overrideDir)
    {
        var searched = new List<string>();

        // 1. explicit parameter override
        if (!string.IsNullOrWhiteSpace(overrideDir))
            searched.Add(Path.Combine(overrideDir, exeName));

        // 2. environment variable
        var envDir = Environment.GetEnvironmentVariable("TVS_FFMPEG_DIR");
        // A blank override or environment value is skipped rather than combined, so it never adds
        // a path relative to the current directory.
        if (!string.IsNullOrWhiteSpace(envDir))
            searched.Add(Path.Combine(envDir, exeName));

        // 3. application directory subpaths
        searched.Add(Path.Combine(AppContext.BaseDirectory, "ffmpeg", exeName));
        // The app folder's ffmpeg subfolder is checked before the app folder itself.
        searched.Add(Path.Combine(AppContext.BaseDirectory, exeName));

        // 4. known fallback path
        searched.Add(Path.Combine(DefaultFfmpegDir, exeName));

        // The first existing path wins, so an override directory shadows every later candidate.
        foreach (var p in searched)
            if (File.Exists(p)) return p;

        throw new FileNotFoundException(
            $"Could not find '{exeName}'. Checked TVS_FFMPEG_DIR, app directory, and '{DefaultFfmpegDir}'.");
    }
}
