/*
 * An image of a map point: a resource id and a source.
 */
namespace Manager.Interfaces.DTO
{
    public class ImageGeoPoint
    {
        public string imageResourceId { get; set; }
        public string imageSource { get; set; }
    }
}
