/*
 * Plain data carrier for a configuration, filled from the stored Configuration by its FillDTO and
 * extended by ExportConfigurationDTO.
 */
using System;
using System.Collections.Generic;

namespace Manager.Interfaces.DTO
{
    public class ConfigurationDTO
    {
        public string id { get; set; }
        public string label { get; set; }
        public string primaryColor { get; set; }
        public string secondaryColor { get; set; }
        public List<string> languages { get; set; }
        public DateTime dateCreation { get; set; }
    }
}
