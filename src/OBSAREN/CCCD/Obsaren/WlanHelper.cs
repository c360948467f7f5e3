using System.Text;
using NativeWifi.Wlan;

namespace OBSAREN.CCCD.Obsaren
{
    public static class WlanHelper
    {
        /// <summary>
        /// The SSID's bytes up to its length, as text.
        /// </summary>
        public static string GetStringForSSID(Dot11Ssid ssid)
        {
            return Encoding.ASCII.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }
    }
}
