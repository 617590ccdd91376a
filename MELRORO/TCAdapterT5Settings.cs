/*
 * Connection settings for TCAdapterT5: a numeric login, host, port 443 and password, with
 * auto-reconnect turned on every 5 seconds by default.
 */
using Newtonsoft.Json;
using System.Net.Http;
namespace MELRORO
{
    public class TCAdapterT5Settings : TCAdapterBaseSettings
    {


        public long Username { get; set; }
        public string Host { get; set; } = "<hostname>";
        public int Port { get; set; } = 443;
        public string Password { get; set; } = "password";

        public TCAdapterT5Settings() : base(typeof(TCAdapterT5))
        {
            AutoReconnectEnabled = true;
            AutoReconnectSecInterval = 5;
        }
    }
}
