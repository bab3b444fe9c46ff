/*
 * Wraps the Resources collection of the TabletDb MongoDB database with lookups by Id and by
 * ResourceType, plus insert, whole-document replace and delete by Id. Each method makes one driver
 * call on the collection handle set up in the constructor.
 */
using Microsoft.Extensions.Configuration;
using Manager.Interfaces.Models;
using MongoDB.Driver;
using System.Collections.Generic;

namespace Manager.Services
{
    public class ResourceDatabaseService
    {
        private readonly IMongoCollection<Resource> _Resources;

        public ResourceDatabaseService(IConfiguration config)
        {
            var client = new MongoClient(
                config.GetConnectionString("TabletDb")
            );
            var database = client.GetDatabase("TabletDb");
            _Resources = database.GetCollection<Resource>("Resources");
        }

        public List<Resource> GetAll()
        {
            return _Resources.Find(r => true).ToList();
        }
        public Resource GetByType(ResourceType type)
        {
            // No sort is applied, so when several resources share a type, the server's return
            // order decides which one comes back; null when none has it.
            return _Resources.Find(r => r.Type == type).FirstOrDefault();    
        }
        public Resource GetById(string id)
        {
            return _Resources.Find(r => r.Id == id).FirstOrDefault();
        }
        public bool IsExist(string id)
        {
            var resource = _Resources.Find(r => r.Id == id).FirstOrDefault();
            if(resource == null)
            {
                return false;
            }
            return true;
        }
        public Resource Create(Resource resource)
        {
            _Resources.InsertOne(resource);
            return resource;
        }
        public Resource Update(string id, Resource resourceIn)
        {
            // The replace matches on the id argument, and resourceIn is returned whether or not a
            // document was replaced.
            _Resources.ReplaceOne(r => r.Id == id, resourceIn);
            return resourceIn;
        }
        public void Remove(string id)
        {
            _Resources.DeleteOne(r => r.Id == id);
        }
    }
}
