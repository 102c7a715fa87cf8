using System;
using System.IO;
using System.Text.Json;

namespace TorrentClipper.App.Services;

/// <summary>
/// What the pages show and the start needs, kept as a small JSON file in the user's app-data folder
/// and saved on each change. A missing or unreadable file gives the defaults.
/// </summary>
public sealed class AppSettings
{
    public static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorrentClipper");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public bool IsArabic { get; set; }
    public bool SeedingEnabled { get; set; }
    public string OutputFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "TorrentClipper");
    public string CacheFolder { get; set; } = Path.Combine(DataFolder, "cache");
    public int ListenPort { get; set; } = 51413;
    public double MaxCacheGb { get; set; } = 20;
    public bool AutoEvict { get; set; } = true;
    public bool DeleteCacheAfterExport { get; set; }

    public static string FilePath => Path.Combine(DataFolder, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings()
                : new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }
}
