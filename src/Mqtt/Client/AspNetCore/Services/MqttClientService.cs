using System.Threading;
using System.Threading.Tasks;
using Manager.Interfaces;
using Manager.Services;
using MQTTnet;

namespace Mqtt.Client.AspNetCore.Services
{
    /// <summary>
    /// The hosted MQTT client: it connects to the broker when the host starts and disconnects
    /// when it stops. The controllers publish on its connection through PublishMessage.
    /// </summary>
    public class MqttClientService : IMqttClientService
    {
        private static IMqttClient mqttClient;
        private static DeviceDatabaseService deviceService;
        private static ConfigurationDatabaseService configurationService;
        private readonly MqttClientOptions options;

        public MqttClientService(MqttClientOptions options)
        {
            this.options = options;
            mqttClient = new MqttClientFactory().CreateMqttClient();
        }

        public static void SetServices(DeviceDatabaseService deviceDatabaseService, ConfigurationDatabaseService configurationDatabaseService)
        {
            deviceService = deviceDatabaseService;
            configurationService = configurationDatabaseService;
        }

        /// <summary>
        /// Publishes the payload on the topic and waits until the broker has it.
        /// </summary>
        public static void PublishMessage(string topic, string payload)
        {
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .Build();
            mqttClient.PublishAsync(message).GetAwaiter().GetResult();
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await mqttClient.ConnectAsync(options, cancellationToken);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await mqttClient.DisconnectAsync(new MqttClientDisconnectOptionsBuilder().Build(), cancellationToken);
        }
    }
}
