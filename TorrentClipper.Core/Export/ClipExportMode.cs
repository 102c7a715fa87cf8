/*
 * Names three clip export modes as enum values numbered from zero.
 */
namespace TorrentClipper.Core.Export;

public enum ClipExportMode
{
    OriginalQualityCopy,

    FrameAccurateReencode,

    EditorReadyMp4,
}
