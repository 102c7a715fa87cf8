/*
 * Firewall rule states; Unknown is zero, the value a default gives.
 */
namespace TorrentClipper.Core.Network;

public enum FirewallRuleStatus
{
    Unknown = 0,
    Present,
    Missing,
}
