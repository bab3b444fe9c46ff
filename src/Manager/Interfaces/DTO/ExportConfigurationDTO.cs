/*
 * A configuration together with its sections and resources, as Configuration.ToExportDTO builds
 * it.
 */
using System.Collections.Generic;

namespace Manager.Interfaces.DTO
{
    public class ExportConfigurationDTO : ConfigurationDTO
    {
        public List<SectionDTO> sections { get; set; }
        public List<ResourceDTO> resources { get; set; }
    }
}
