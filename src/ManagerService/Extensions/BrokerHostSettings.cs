/*
 * Host and port of the MQTT broker, bound from the BrokerHost configuration section.
 */
namespace ManagerService.Extensions
{
    public class BrokerHostSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
    }
}
