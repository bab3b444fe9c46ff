/*
 * Gives create, read, replace and delete access to the Configurations collection of the TabletDb
 * MongoDB database, keyed by the string Id. The constructor resolves the connection string and the
 * collection once. Every method then makes a single driver call against that collection handle.
 */
using Microsoft.Extensions.Configuration;
using Manager.Interfaces.Models;
using MongoDB.Driver;
using System.Collections.Generic;

namespace Manager.Services
{
    public class ConfigurationDatabaseService
    {
        private readonly IMongoCollection<Configuration> _Configurations;

        public ConfigurationDatabaseService(IConfiguration config)
        {
            var client = new MongoClient(
                config.GetConnectionString("TabletDb")
            );
            var database = client.GetDatabase("TabletDb");
            _Configurations = database.GetCollection<Configuration>("Configurations");
        }
        public List<Configuration> GetAll()
        {
            return _Configurations.Find(d => true).ToList();
        }
        public Configuration GetById(string id)
        {
            return _Configurations.Find(d => d.Id == id).FirstOrDefault();
        }
        /// <summary>
        /// Loads the first document with this Id and reports whether one came back, so an unknown
        /// id gives false.
        /// </summary>
        public bool IsExist(string id)
        {
            var configuration = _Configurations.Find(d => d.Id == id)
                .FirstOrDefault();
            if(configuration == null)
            {
                return false;
            }
            return true;
        }
        public Configuration Create(Configuration configuration)
        {
            _Configurations.InsertOne(configuration);
            return configuration;
        }
        public Configuration Update(string id, Configuration configurationIn)
        {
            // The filter uses the id argument, not configurationIn.Id. The driver's result is
            // discarded, so the passed object is returned whether or not a document was replaced.
            _Configurations.ReplaceOne(d => d.Id == id, configurationIn);
            return configurationIn;
        }
        public void Remove(string id)
        {
            _Configurations.DeleteOne(d => d.Id == id);
        }
    }
}
