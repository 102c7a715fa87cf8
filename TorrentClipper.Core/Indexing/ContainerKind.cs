/*
 * Names container formats; Unknown is zero, so default values read Unknown.
 */
namespace TorrentClipper.Core.Indexing;

public enum ContainerKind
{
    Unknown = 0,
    Mkv,
    Mp4,
    MpegTs,
}
