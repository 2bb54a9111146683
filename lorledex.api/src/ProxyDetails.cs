/*
 * Plain settable holder for proxy host, optional port and credentials.
 */
namespace lorledex.api;

public class ProxyDetails
{
    public string Host { get; set; }
    public int? Port { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
}
