using Microsoft.Extensions.Hosting;

namespace Manager.Interfaces
{
    /// <summary>
    /// The MQTT client that tells players of changes, run as a hosted service.
    /// </summary>
    public interface IMqttClientService : IHostedService
    {
    }
}
