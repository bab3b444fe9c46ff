using System;
using Manager.Interfaces.DTO;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Manager.Interfaces.Models
{
    /// <summary>
    /// A media item, stored in the "Resources" collection with its content in Data as base64.
    /// </summary>
    public class Resource
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }
        public ResourceType Type { get; set; }
        public string Label { get; set; }
        public DateTime DateCreation { get; set; }
        public string Data { get; set; }

        /// <summary>
        /// The content is carried only when withData is true.
        /// </summary>
        public ResourceDTO ToDTO(bool withData = false)
        {
            return new ResourceDTO
            {
                id = Id,
                type = Type,
                label = Label,
                dateCreation = DateCreation,
                data = withData ? Data : null
            };
        }
    }
}
