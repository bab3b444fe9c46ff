/*
 * Keeps Section documents in the Sections collection of the TabletDb MongoDB database. A section
 * is either top-level or a sub-section that points at its parent through ParentId. The list
 * queries separate the two kinds by the IsSubSection flag, while lookups and writes by Id and the
 * bulk delete by configuration ignore that flag.
 */
using Microsoft.Extensions.Configuration;
using Manager.Interfaces.Models;
using MongoDB.Driver;
using System.Collections.Generic;

namespace Manager.Services
{
    public class SectionDatabaseService
    {
        private readonly IMongoCollection<Section> _Sections;

        public SectionDatabaseService(IConfiguration config)
        {
            var client = new MongoClient(
                config.GetConnectionString("TabletDb")
            );
            var database = client.GetDatabase("TabletDb");
            _Sections = database.GetCollection<Section>("Sections");
        }

        public List<Section> GetAll()
        {
            // Returns only top-level sections; sub-sections are fetched per parent through
            // GetAllSubSection.
            return _Sections.Find(s => s.IsSubSection == false).ToList();  
        }
        public List<Section> GetAllFromConfiguration(string configurationId)
        {
            // Example: with two top-level sections and one sub-section under configuration X, this
            // returns the two top-level ones.
            return _Sections.Find(s => s.IsSubSection == false && s.ConfigurationId == configurationId).ToList();
        }
        public List<Section> GetAllSubSection(string parentId)
        {
            // Matches both the flag and ParentId, so a top-level section with that ParentId is not
            // returned.
            return _Sections.Find(s => s.IsSubSection == true && s.ParentId == parentId).ToList();
        }
        public Section GetById(string id)
        {
            return _Sections.Find(s => s.Id == id).FirstOrDefault();
        }
        public bool IsExist(string id)
        {
            var section = _Sections.Find(s => s.Id == id).FirstOrDefault();
            if(section == null)
            {
                return false;
            }
            return true;
        }
        public Section Create(Section section)
        {
            _Sections.InsertOne(section);
            return section;
        }
        public Section Update(string id, Section sectionIn)
        {
            _Sections.ReplaceOne(s => s.Id == id, sectionIn);
            return sectionIn;
        }
        public void Remove(string id)
        {
            _Sections.DeleteOne(s => s.Id == id);
        }

        public void DeleteAllFromConfiguration(string configurationId)
        {
            // Removes every section with this ConfigurationId in one call, including sub-sections
            // when they carry that id; it does not follow ParentId links.
            _Sections.DeleteMany(s => s.ConfigurationId == configurationId);
        }
    }
}
