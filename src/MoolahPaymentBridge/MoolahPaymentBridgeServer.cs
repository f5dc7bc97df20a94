/*
 * Holds a bridge server's address and a display name that falls back to the IP address until one
 * is set.
 */
using Newtonsoft.Json;

namespace MoolahPaymentBridge
{
    public class MoolahPaymentBridgeServer
    {
        public string ip_address { get; set; }

        private string mServerName;

        public string serverName
        {
            get
            {
                if(mServerName != null)
                {
                    return mServerName;
                }
                else
                {
                    return ip_address;
                }

            }
            set
            {
                // Setting null restores the fallback to ip_address.
                mServerName = value;
            }
        }

        public int port { get; set; }
    }
}
