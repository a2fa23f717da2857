using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PdvPrintBridge.Services;

internal static class NetworkInfoService
{
    /// <summary>
    /// The addresses a point-of-sale client on the network can reach: IPv4 unicast addresses of
    /// the interfaces that are up, loopback left out.
    /// </summary>
    public static List<string> GetLocalIPv4Addresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                          && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => a.Address.ToString())
            .Distinct()
            .ToList();
    }
}
