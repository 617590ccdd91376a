/*
 * Configures the TCAdapterT4 adapter, giving the base class that adapter type and enabling
 * auto-reconnect with a five-second interval setting.
 */
namespace MELRORO;

public class TCAdapterT4Settings : TCAdapterBaseSettings
{
    public string Host { get; set; } = "<hostname>";
    public int Port { get; set; } = 443;
    public int Username { get; set; }
    public string Password { get; set; } = "password";
    public TCAdapterT4Settings() : base(typeof(TCAdapterT4))
    {
        AutoReconnectEnabled = true;
        AutoReconnectSecInterval = 5;
    }
}
