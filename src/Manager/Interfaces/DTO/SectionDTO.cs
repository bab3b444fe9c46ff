/*
 * A section's fields as Section.ToDTO copies them one for one; the title and description lists are
 * shared with the stored section, not copied.
 */
using System;
using System.Collections.Generic;
using Manager.Interfaces.Models;

namespace Manager.Interfaces.DTO
{
    public class SectionDTO
    {
        public string id { get; set; }
        public string label { get; set; }
        /// <summary>
        /// One entry per language, each pairing a language with its text.
        /// </summary>
        public List<TranslationDTO> title { get; set; }
        public List<TranslationDTO> description { get; set; }
        public int order { get; set; }
        public SectionType type { get; set; }
        public string imageId { get; set; }
        public string imageSource { get; set; }
        public string configurationId { get; set; }
        public bool isSubSection { get; set; }
        public string parentId { get; set; }
        public string data { get; set; }
        public DateTime dateCreation { get; set; }
    }
}
