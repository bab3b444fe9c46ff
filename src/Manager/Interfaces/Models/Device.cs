/*
 * The stored device and its two views: ToDTO gives the short form and ToDetailDTO the full one,
 * both through the generic FillDTO for the fields they share. Configuration, DateCreation and
 * DateUpdate reach neither DTO, so a client never sees the stored label or the timestamps.
 */
using System;
using Manager.Interfaces.DTO;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Manager.Interfaces.Models
{
    /// <summary>
    /// A player device, stored in the "Devices" collection. Configuration holds the label of the
    /// configuration that ConfigurationId names.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Stored as an ObjectId in BSON but handled as a string in code, so it must hold 24
        /// hexadecimal digits when set by hand.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Configuration { get; set; }
        public string ConfigurationId { get; set; }
        public string IpAddressETH { get; set; }
        public string IpAddressWLAN { get; set; }
        public bool Connected { get; set; }
        /// <summary>
        /// Current and last levels are kept side by side; both pairs go out only in the detail
        /// view.
        /// </summary>
        public int ConnectionLevel { get; set; }
        public int LastConnectionLevel { get; set; }
        public int BatteryLevel { get; set; }
        public int LastBatteryLevel { get; set; }
        public DateTime DateCreation { get; set; }
        public DateTime DateUpdate { get; set; }

        public DeviceDTO ToDTO()
        {
            return FillDTO(new DeviceDTO());
        }

        public DeviceDetailDTO ToDetailDTO()
        {
            DeviceDetailDTO detail = FillDTO(new DeviceDetailDTO());
            detail.identifier = Identifier;
            detail.ipAddressETH = IpAddressETH;
            detail.ipAddressWLAN = IpAddressWLAN;
            detail.connectionLevel = ConnectionLevel;
            detail.lastConnectionLevel = LastConnectionLevel;
            detail.batteryLevel = BatteryLevel;
            detail.lastBatteryLevel = LastBatteryLevel;
            return detail;
        }

        /// <summary>
        /// Returns the DTO it was given, so ToDetailDTO gets its DeviceDetailDTO back with the four
        /// shared fields set and then adds the rest.
        /// </summary>
        private T FillDTO<T>(T dto) where T : DeviceDTO
        {
            dto.id = Id;
            dto.name = Name;
            dto.configurationId = ConfigurationId;
            dto.connected = Connected;
            return dto;
        }
    }
}
