/*
 * MQTT client id and login, bound from the MqttClient configuration section.
 */
namespace ManagerService.Extensions
{
    public class ClientSettings
    {
        public string Id { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
