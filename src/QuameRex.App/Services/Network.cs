/*
 * Decides whether the current internet connection counts as unmetered for sync. It returns false
 * when there is no connection profile, and true when querying it throws a COMException.
 */
using System.Runtime.InteropServices;
using Windows.Networking.Connectivity;

namespace QuameRex.App.Services;

/// <summary>Platform network predicates for sync policy.</summary>
public static class Network
{
    /// <summary>Unmetered = Unrestricted/Unknown cost, not roaming and not over the data limit.</summary>
    public static bool Unmetered()
    {
        try
        {
            var profile = NetworkInformation.GetInternetConnectionProfile();
            if (profile is null) return false;
            var cost = profile.GetConnectionCost();
            // An Unknown cost type counts as unmetered here; roaming or being over the data limit
            // rules the connection out either way.
            return cost.NetworkCostType is NetworkCostType.Unrestricted or NetworkCostType.Unknown
                && !cost.Roaming && !cost.OverDataLimit;
        }
        catch (COMException) { return true; }
    }
}
