/*
 * The stored section and its mapping to SectionDTO, which copies every field one for one, with
 * nothing renamed or converted.
 */
using System;
using System.Collections.Generic;
using Manager.Interfaces.DTO;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Manager.Interfaces.Models
{
    /// <summary>
    /// A section of a configuration, stored in the "Sections" collection. Data holds the
    /// type-specific content as JSON.
    /// </summary>
    public class Section
    {
        /// <summary>
        /// Stored as an ObjectId in BSON but handled as a string in code, so it must hold 24
        /// hexadecimal digits when set by hand.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Stored with the DTO class itself, so a change to TranslationDTO also changes the stored
        /// shape of titles and descriptions, and older documents may then no longer read back.
        /// </summary>
        public List<TranslationDTO> Title { get; set; }
        public List<TranslationDTO> Description { get; set; }
        public int Order { get; set; }
        public SectionType Type { get; set; }
        public string ImageId { get; set; }
        public string ImageSource { get; set; }
        public string ConfigurationId { get; set; }
        public bool IsSubSection { get; set; }
        public string ParentId { get; set; }
        public string Data { get; set; }
        public DateTime DateCreation { get; set; }

        public SectionDTO ToDTO()
        {
            // The title and description lists are handed over by reference, so adding to the DTO's
            // title list also changes this section's title.
            return new SectionDTO
            {
                id = Id,
                label = Label,
                title = Title,
                description = Description,
                order = Order,
                type = Type,
                imageId = ImageId,
                imageSource = ImageSource,
                configurationId = ConfigurationId,
                isSubSection = IsSubSection,
                parentId = ParentId,
                data = Data,
                dateCreation = DateCreation
            };
        }
    }
}
