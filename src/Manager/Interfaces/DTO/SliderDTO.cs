/*
 * Content of a slider section: the list of its images.
 */
using System.Collections.Generic;

namespace Manager.Interfaces.DTO
{
    public class SliderDTO
    {
        public List<ImageDTO> images { get; set; }
    }
}
