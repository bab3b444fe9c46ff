using System;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using Mqtt.Client.AspNetCore.Options;
using Mqtt.Client.AspNetCore.Services;
using Microsoft.Extensions.Hosting;
using ManagerService.Extensions;

namespace VallaRix.Service.Extensions
{
    /// <summary>
    /// Service extension 
    /// </summary>
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Registers <see cref="MqttClientOptions"/> with DI container
        /// </summary>
        /// <param name="services">The <see cref="IServiceCollection"/> to be extended</param>        
        /// <returns>The services</returns>
        public static IServiceCollection AddMqttClientHostedService(this IServiceCollection services)
        {
            // The settings are read when the options singleton is first resolved, not at
            // registration time.
            return services.AddMqttClientServiceWithConfig(aspOptionBuilder =>
            {
                var clientSettings = AppSettingsProvider.ClientSettings;
                var brokerHostSettings = AppSettingsProvider.BrokerHostSettings;

                // Connects over plain TCP to the configured host and port, with a fixed client id
                // and credentials.
                aspOptionBuilder
                    .WithCredentials(clientSettings.UserName, clientSettings.Password)
                    .WithClientId(clientSettings.Id)
                    .WithTcpServer(brokerHostSettings.Host, brokerHostSettings.Port);
            });
        }

        /// <summary>
        /// Registers <see cref="IMqttClientService"/> into the IoC container with its dependencies.
        /// </summary>
        /// <param name="services">The collection of the registered services.</param>
        /// <param name="configure">Configure method to configure the <see cref="AspCoreMqttClientOptionBuilder"/>.</param>
        /// <returns> reference to the <see cref="IServiceCollection"/> after the operation has completed.</returns>
        private static IServiceCollection AddMqttClientServiceWithConfig(this IServiceCollection services,
            Action<AspCoreMqttClientOptionBuilder> configure)
        {
            // Register MqttClientOptions
            services.AddSingleton<MqttClientOptions>(serviceProvider =>
            {
                // The builder takes the service provider so that options can depend on other
                // registered services.
                var builder = new AspCoreMqttClientOptionBuilder(serviceProvider);
                configure(builder);
                // Built only once, because the options are registered as a singleton.
                return builder.Build();
            });

            // The IoC container has to create one object per each 'AddSingleton' call, but we need to have only one instance.
            // Here we create the instance of the MqttClientService and register it as a singleton service used by both interfaces
            services.AddSingleton<MqttClientService>();

            // Register IHostedService as MqttClientService
            services.AddSingleton<IHostedService>(serviceProvider => serviceProvider.GetService<MqttClientService>());

            // Register MqttClientServiceProvider wrapping the MqttClientService
            services.AddSingleton(serviceProvider =>
            {
                // Resolves the same singleton that is registered as IHostedService, so the
                // provider wraps the running client.
                var mqttClientService = serviceProvider.GetService<MqttClientService>();
                var mqttClientServiceProvider = new MqttClientServiceProvider(mqttClientService);
                return mqttClientServiceProvider;
            });

            // Returned so that registration calls can be chained.
            return services;
        }

    }
}
