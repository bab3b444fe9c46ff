/*
 * A device's short form plus its identifier, both network addresses, and current and last
 * connection and battery levels, copied by Device.ToDetailDTO.
 */
namespace Manager.Interfaces.DTO
{
    public class DeviceDetailDTO : DeviceDTO
    {
        public string identifier { get; set; }
        public string ipAddressETH { get; set; }
        public string ipAddressWLAN { get; set; }
        public int connectionLevel { get; set; }
        public int lastConnectionLevel { get; set; }
        public int batteryLevel { get; set; }
        public int lastBatteryLevel { get; set; }
    }
}
