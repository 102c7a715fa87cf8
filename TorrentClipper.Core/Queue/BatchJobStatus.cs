/*
 * Lists batch job states; JSON holds member names, so renaming changes stored data.
 */
using System.Text.Json.Serialization;

namespace TorrentClipper.Core.Queue;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BatchJobStatus
{
    Pending = 0,
    Running,
    Retrying,
    Paused,
    Completed,
    Failed,
    Cancelled,
}
