/*
 * Plain data holder for a broker: company display details, plus the server name, host and port.
 */
namespace MELRORO;
public class TCBrokerServer
{
    public string CompanyName { get; set; }
    public string CompanyUrl { get; set; }
    public string CompanyIconUrl { get; set; }


    public string ServerName { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Host { get; set; } = string.Empty;
}
