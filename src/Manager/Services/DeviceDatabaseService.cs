/*
 * Stores and queries Device documents in the Devices collection of the TabletDb MongoDB database.
 * Besides lookups by Id, it filters by the Connected flag, by the assigned ConfigurationId and by
 * Identifier. It also offers existence checks on Identifier and on the WLAN and Ethernet IP
 * addresses. Each method makes a single driver call on the collection handle built in the
 * constructor.
 */
using Microsoft.Extensions.Configuration;
using Manager.Interfaces.Models;
using MongoDB.Driver;
using System.Collections.Generic;

namespace Manager.Services
{
    public class DeviceDatabaseService
    {
        private readonly IMongoCollection<Device> _Devices;

        public DeviceDatabaseService(IConfiguration config)
        {
            var client = new MongoClient(
                config.GetConnectionString("TabletDb")
            );
            var database = client.GetDatabase("TabletDb");
            _Devices = database.GetCollection<Device>("Devices");
        }
        public List<Device> GetAll()
        {
            return _Devices.Find(d => true).ToList();
        }
        public List<Device> GetAllConnected()
        {
            return _Devices.Find(d => d.Connected).ToList();
        }
        public List<Device> GetAllWithConfig(string configId)
        {
            // Returns an empty list rather than null when no device refers to configId.
            return _Devices.Find(d => d.ConfigurationId == configId).ToList();
        }
        public Device GetById(string id)
        {
            return _Devices.Find(d => d.Id == id).FirstOrDefault();
        }
        public Device GetByIdentifier(string identifier)
        {
            // No sort is applied, so if several devices share an Identifier, the first one the
            // server returns is used; null when none match.
            return _Devices.Find(d => d.Identifier == identifier).FirstOrDefault();
        }
        public bool IsExistIdentifier(string identifier)
        {
            var device = _Devices.Find(d => d.Identifier == identifier)
                .FirstOrDefault();
            if (device == null)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// True when any device lists ip as its WLAN address. The Ethernet field is checked
        /// separately by IsExistIpETH, so an address held only on Ethernet gives false here.
        /// </summary>
        public bool IsExistIpWLAN(string ip)
        {
            var device = _Devices.Find(d => d.IpAddressWLAN == ip)
                .FirstOrDefault();
            if (device == null)
            {
                return false;
            }
            return true;
        }
        public bool IsExistIpETH(string ip)
        {
            var device = _Devices.Find(d => d.IpAddressETH == ip)
                .FirstOrDefault();
            if (device == null)
            {
                return false;
            }
            return true;
        }
        public bool IsExist(string id)
        {
            var device = _Devices.Find(d => d.Id == id)
                .FirstOrDefault();
            if(device == null)
            {
                return false;
            }
            return true;
        }
        public Device Create(Device device)
        {
            _Devices.InsertOne(device);
            return device;
        }
        public Device Update(string id, Device deviceIn)
        {
            // The whole stored document is replaced by deviceIn, so fields left unset on it are
            // overwritten. The match uses the id argument, and deviceIn is returned even when
            // nothing matched.
            _Devices.ReplaceOne(d => d.Id == id, deviceIn);
            return deviceIn;
        }
        public void Remove(string id)
        {
            _Devices.DeleteOne(d => d.Id == id);
        }
    }
}
