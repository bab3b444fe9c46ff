/*
 * A message for players carrying two flags, configChanged and isDeleted.
 */
namespace Manager.Interfaces.DTO
{
    public class PlayerMessageDTO
    {
        public bool configChanged { get; set; }
        public bool isDeleted { get; set; }
    }
}
