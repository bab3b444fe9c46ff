/*
 * Takes the MQTT client service out of the injected MqttClientServiceProvider at construction and
 * holds it for this object's lifetime.
 */
using Manager.Interfaces;

namespace Mqtt.Client.AspNetCore.Services
{
    public class ExternalService
    {
        private readonly IMqttClientService mqttClientService;

        public ExternalService(MqttClientServiceProvider provider)
        {
            mqttClientService = provider.MqttClientService;
        }
    }
}
