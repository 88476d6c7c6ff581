using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Dazzle.BaseClassLibrary.Net
{
    public static class HostIPAddr
    {
        /// <summary>
        /// The first IPv4 address of an interface that is up and not the loopback, else the
        /// loopback address.
        /// </summary>
        public static string GetClientIPAddress()
        {
            IPAddress address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip));
            return (address ?? IPAddress.Loopback).ToString();
        }
    }
}
