/*
 * Wraps MQTTnet's MqttClientOptionsBuilder: each With method forwards to it and returns this
 * wrapper so calls chain, and Build hands back the finished options.
 */
using System;
using MQTTnet;

namespace Mqtt.Client.AspNetCore.Options
{
    /// <summary>
    /// Builds the MQTT client options, with the service provider at hand for options that depend
    /// on other services.
    /// </summary>
    public class AspCoreMqttClientOptionBuilder
    {
        /// <summary>
        /// One builder per wrapper instance; settings pile up in it across the chained calls until
        /// Build reads them.
        /// </summary>
        private readonly MqttClientOptionsBuilder builder = new MqttClientOptionsBuilder();

        private readonly IServiceProvider serviceProvider;

        public AspCoreMqttClientOptionBuilder(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public AspCoreMqttClientOptionBuilder WithCredentials(string username, string password)
        {
            builder.WithCredentials(username, password);
            return this;
        }

        /// <summary>
        /// The client id names this connection to the broker.
        /// </summary>
        public AspCoreMqttClientOptionBuilder WithClientId(string clientId)
        {
            builder.WithClientId(clientId);
            return this;
        }

        public AspCoreMqttClientOptionBuilder WithTcpServer(string host, int port)
        {
            builder.WithTcpServer(host, port);
            return this;
        }

        public MqttClientOptions Build()
        {
            return builder.Build();
        }
    }
}
