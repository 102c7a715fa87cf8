using System.Security.Cryptography;
using System.Text;
using TorrentClipper.Core.Engine;

namespace TorrentClipper.Core.Tests;

/// <summary>
/// A swarm folder for the engine stand-in in stubs/: the content file and a single-file .torrent made
/// from it, and an EngineHost started on that folder. Tests using it share one collection, because the
/// engine reads its settings from environment variables.
/// </summary>
internal sealed class TestSwarm
{
    public const string Collection = "engine";

    public string Dir { get; } = Directory.CreateTempSubdirectory("tc-swarm-").FullName;

    /// <summary>Copies the content into the swarm and writes its .torrent; returns the .torrent path.</summary>
    public string AddTorrent(string contentPath, int pieceLength)
    {
        var content = File.ReadAllBytes(contentPath);
        var name = Path.GetFileName(contentPath);
        File.WriteAllBytes(Path.Combine(Dir, name), content);
        var hashes = content.Chunk(pieceLength).SelectMany(SHA1.HashData).ToArray();
        var torrent = Encode(new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["announce"] = "http://tracker.invalid/announce",
            ["info"] = new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["length"] = (long)content.Length, ["name"] = name, ["piece length"] = (long)pieceLength, ["pieces"] = hashes,
            },
        });
        var path = Path.Combine(Dir, name + ".torrent");
        File.WriteAllBytes(path, torrent);
        return path;
    }

    private static byte[] Encode(object value) => value switch
    {
        long n => Encoding.ASCII.GetBytes($"i{n}e"),
        string s => Encode(Encoding.UTF8.GetBytes(s)),
        byte[] b => [.. Encoding.ASCII.GetBytes($"{b.Length}:"), .. b],
        SortedDictionary<string, object> d => [(byte)'d', .. d.SelectMany(kv => Encode(kv.Key).Concat(Encode(kv.Value))), (byte)'e'],
        _ => throw new ArgumentException("not encodable", nameof(value)),
    };

    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "TorrentClipper.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static string Python3() =>
        Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Select(d => Path.Combine(d, "python3")).First(File.Exists);

    public Task<EngineHost> StartEngineAsync(long? bytesPerSecond = null, string? pythonPath = null)
    {
        Environment.SetEnvironmentVariable("PYTHONPATH", pythonPath ?? Path.Combine(RepoRoot(), "stubs"));
        Environment.SetEnvironmentVariable("TVS_SWARM_DIR", Dir);
        Environment.SetEnvironmentVariable("TVS_SWARM_RATE", bytesPerSecond?.ToString());
        return EngineHost.StartAsync(Python3(), isolated: true);
    }
}
