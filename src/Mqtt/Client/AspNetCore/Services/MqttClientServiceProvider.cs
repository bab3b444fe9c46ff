using Manager.Interfaces;

namespace Mqtt.Client.AspNetCore.Services
{
    /// <summary>
    /// Hands on the registered MQTT client service.
    /// </summary>
    public class MqttClientServiceProvider
    {
        public readonly IMqttClientService MqttClientService;

        public MqttClientServiceProvider(IMqttClientService mqttClientService)
        {
            MqttClientService = mqttClientService;
        }
    }
}
