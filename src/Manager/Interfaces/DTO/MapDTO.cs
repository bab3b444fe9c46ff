/*
 * Content of a map section: map kind, zoom level, points with their images, and an icon resource
 * id.
 */
using System.Collections.Generic;
using Manager.Framework.Utils;

namespace Manager.Interfaces.DTO
{
    public class MapDTO
    {
        public MapTypeApp mapType { get; set; }
        public int zoom { get; set; }
        public List<GeoPointDTO> points { get; set; }
        public string iconResourceId { get; set; }
    }
}
