namespace TorrentClipper.Core.Licensing;

/// <summary>License tier granting export features.</summary>
public enum LicenseTier
{
    /// <summary>
    /// Free is 0, so a default LicenseTier value means Free.
    /// </summary>
    Free = 0,
    Pro = 1,
}
