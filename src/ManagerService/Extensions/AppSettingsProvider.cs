namespace ManagerService.Extensions
{
    /// <summary>
    /// The MQTT settings read from appsettings at start.
    /// </summary>
    public static class AppSettingsProvider
    {
        public static ClientSettings ClientSettings { get; set; }
        public static BrokerHostSettings BrokerHostSettings { get; set; }
    }
}
