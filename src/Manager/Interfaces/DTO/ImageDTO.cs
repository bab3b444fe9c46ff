/*
 * An image of a slider, given as a resource id string.
 */
namespace Manager.Interfaces.DTO
{
    public class ImageDTO
    {
        public string resourceId { get; set; }
    }
}
