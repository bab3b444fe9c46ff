/*
 * Short form of a device, filled by Device.FillDTO and extended by DeviceDetailDTO.
 */
namespace Manager.Interfaces.DTO
{
    public class DeviceDTO
    {
        public string id { get; set; }
        public string name { get; set; }
        public string configurationId { get; set; }
        public bool connected { get; set; }
    }
}
