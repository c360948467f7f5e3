// Stand-in for the Windows Wi-Fi API (the native WLAN client that the USB window scans with).
// It reports one adapter when wlan-networks.txt (lines "ssid,signal") is in the working folder,
// listing those networks, and no adapter otherwise. Only the members the program calls.
using System;
using System.IO;
using System.Linq;
using System.Text;
using NativeWifi.Wlan;

namespace NativeWifi
{
    public class WlanClient
    {
        const string NetworksFile = "wlan-networks.txt";

        public WlanInterface[] Interfaces { get; }

        public WlanClient()
        {
            Interfaces = File.Exists(NetworksFile) ? new[] { new WlanInterface() } : new WlanInterface[0];
        }

        public class WlanInterface
        {
            /// <summary>
            /// One entry a line of the networks file, in the file's order.
            /// </summary>
            public WlanAvailableNetwork[] GetAvailableNetworkList(int flags)
            {
                return File.ReadAllLines(NetworksFile)
                    .Select(line => line.Split(','))
                    .Where(parts => parts.Length == 2)
                    .Select(parts =>
                    {
                        string name = parts[0].Trim();
                        byte[] ssid = new byte[32];
                        int length = Encoding.ASCII.GetBytes(name, 0, Math.Min(32, name.Length), ssid, 0);
                        return new WlanAvailableNetwork
                        {
                            dot11Ssid = new Dot11Ssid { SSID = ssid, SSIDLength = (uint)length },
                            wlanSignalQuality = uint.Parse(parts[1].Trim())
                        };
                    })
                    .ToArray();
            }
        }
    }
}

namespace NativeWifi.Wlan
{
    public struct Dot11Ssid
    {
        public uint SSIDLength;
        public byte[] SSID;
    }

    public struct WlanAvailableNetwork
    {
        public Dot11Ssid dot11Ssid;
        public uint wlanSignalQuality;
    }
}
