/*
 * A map point, holding only the list of its images.
 */
using System.Collections.Generic;

namespace Manager.Interfaces.DTO
{
    public class GeoPointDTO
    {
        public List<ImageGeoPoint> images { get; set; }
    }
}
