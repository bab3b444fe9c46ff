using System;
using Manager.Interfaces.DTO;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Manager.Interfaces.Models
{
    /// <summary>
    /// A user of the manager, stored in the "Users" collection with a hashed password.
    /// </summary>
    public class User
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        public DateTime DateCreation { get; set; }

        public UserDetailDTO ToDTO()
        {
            return new UserDetailDTO
            {
                id = Id,
                email = Email
            };
        }
    }
}
