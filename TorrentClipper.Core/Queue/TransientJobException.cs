namespace TorrentClipper.Core.Queue;

/// <summary>
/// A failure worth trying again later, such as pieces that did not arrive. The queue retries it
/// with backoff instead of failing the job at once.
/// </summary>
public sealed class TransientJobException : Exception
{
    public TransientJobException(string message) : base(message)
    {
    }

    public TransientJobException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
