/*
 * A resource's fields; data stays null unless Resource.ToDTO is called with withData set to true.
 */
using System;
using Manager.Interfaces.Models;

namespace Manager.Interfaces.DTO
{
    public class ResourceDTO
    {
        public string id { get; set; }
        public ResourceType type { get; set; }
        public string label { get; set; }
        public DateTime dateCreation { get; set; }
        public string data { get; set; }
    }
}
