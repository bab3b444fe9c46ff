/*
 * Provides MongoDB access to the Users collection of the TabletDb database, with lookups by Id and
 * by Email, an existence check, insert, whole-document replace and delete by Id. Like the other
 * database services, it opens its own client from the TabletDb connection string.
 */
using Microsoft.Extensions.Configuration;
using Manager.Interfaces.Models;
using MongoDB.Driver;
using System.Collections.Generic;

namespace Manager.Services
{
    public class UserDatabaseService
    {
        private readonly IMongoCollection<User> _Users;

        public UserDatabaseService(IConfiguration config)
        {
            var client = new MongoClient(
                config.GetConnectionString("TabletDb")
            );
            var database = client.GetDatabase("TabletDb");
            _Users = database.GetCollection<User>("Users");
        }

        public List<User> GetAll()
        {
            return _Users.Find(m => true).ToList();
        }
        public User GetByEmail(string email)
        {
            // Email is compared with plain equality and is not normalised here. Returns null when
            // no user has it and the first server match when several do.
            return _Users.Find(m => m.Email == email).FirstOrDefault();
        }
        public User GetById(string id)
        {
            return _Users.Find(m => m.Id == id).FirstOrDefault();
        }
        public bool IsExist(string id)
        {
            var user = _Users.Find(d => d.Id == id).FirstOrDefault();
            if(user == null)
            {
                return false;
            }
            return true;
        }

        public User Create(User user)
        {
            _Users.InsertOne(user);
            return user;
        }
        public User Update(string id, User userIn)
        {
            // The match uses the id argument, not userIn.Id, and userIn is returned even when no
            // document was replaced.
            _Users.ReplaceOne(user => user.Id == id, userIn);
            return userIn;
        }
        public void Remove(string id)
        {
            _Users.DeleteOne(user => user.Id == id);
        }
    }
}
