/*
 * Content of a menu section, which is a list of further sections.
 */
using System.Collections.Generic;

namespace Manager.Interfaces.DTO
{
    public class MenuDTO
    {
        public List<SectionDTO> sections { get; set; }
    }
}
