/*
 * The stored configuration and its mapping to DTOs: ToDTO and ToExportDTO both go through the
 * generic FillDTO, so the shared fields are copied in one place and the export only adds the two
 * lists it is given.
 */
using System;
using System.Collections.Generic;
using Manager.Interfaces.DTO;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Manager.Interfaces.Models
{
    /// <summary>
    /// A configuration shown by the players, stored in the "Configurations" collection.
    /// </summary>
    public class Configuration
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }
        public string Label { get; set; }
        public string PrimaryColor { get; set; }
        public string SecondaryColor { get; set; }
        public List<string> Languages { get; set; }
        public DateTime DateCreation { get; set; }

        public ConfigurationDTO ToDTO()
        {
            return FillDTO(new ConfigurationDTO());
        }

        public ExportConfigurationDTO ToExportDTO(List<SectionDTO> sections, List<ResourceDTO> resources)
        {
            ExportConfigurationDTO export = FillDTO(new ExportConfigurationDTO());
            // The given lists are stored as they are, so the caller keeps them and later changes
            // to them show in the export.
            export.sections = sections;
            export.resources = resources;
            return export;
        }

        /// <summary>
        /// Generic so one copy step fills either a plain or an export DTO and returns it as its own
        /// type without a cast; the DTO gets the same Languages list, not a copy.
        /// </summary>
        private T FillDTO<T>(T dto) where T : ConfigurationDTO
        {
            dto.id = Id;
            dto.label = Label;
            dto.primaryColor = PrimaryColor;
            dto.secondaryColor = SecondaryColor;
            dto.languages = Languages;
            dto.dateCreation = DateCreation;
            return dto;
        }
    }
}
