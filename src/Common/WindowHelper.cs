/*
 * Treats any available network connection as internet access, without reaching a host.
 */
using System.Net.NetworkInformation;

namespace Evritra.Voice.Common
{
    public static class WindowHelper
    {
        public static bool IsInternetConnected()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
