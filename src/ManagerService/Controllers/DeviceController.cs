/*
 * Exposes REST endpoints under api/Device for listing, reading, registering, editing and deleting
 * devices. Device records are read and written through DeviceDatabaseService, and
 * ConfigurationDatabaseService is used to check that a referenced configuration exists and to copy
 * its label onto the device. Every action runs inside a try block whose catch clauses turn
 * exception types into HTTP answers: ArgumentNullException gives 400, KeyNotFoundException gives
 * 404, InvalidOperationException gives 409, and anything else gives 500 with the exception message
 * as the body. Changing a device's main information also publishes an MQTT message so the player
 * on that device learns its configuration changed.
 */
using Manager.Interfaces.DTO;
using Manager.Interfaces.Models;
using Manager.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Mqtt.Client.AspNetCore.Services;
using NSwag.Annotations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManagerService.Controllers
{
    /// <summary>
    /// The class-level Authorize makes every action require an authenticated caller, except the two
    /// marked AllowAnonymous (GetDetail and Create).
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [OpenApiTag("Device", Description = "Device management")]
    public class DeviceController : ControllerBase
    {
        /// <summary>
        /// Device store used by every action. It is assigned once in the constructor.
        /// </summary>
        private DeviceDatabaseService _deviceService;
        /// <summary>
        /// Used by Create and UpdateMainInfos to reject unknown configuration ids and to read the
        /// configuration's Label.
        /// </summary>
        private ConfigurationDatabaseService _configurationService;
        private readonly ILogger<DeviceController> _logger;

        /// <summary>
        /// All collaborators come from dependency injection.
        /// </summary>
        public DeviceController(ILogger<DeviceController> logger, DeviceDatabaseService deviceService, ConfigurationDatabaseService configurationService)
        {
            _logger = logger;
            _deviceService = deviceService;
            _configurationService = configurationService;
        }

        [ProducesResponseType(typeof(List<DeviceDTO>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpGet]
        public ObjectResult Get()
        {
            try
            {
                // The full device list is mapped to the summary DeviceDTO shape. An empty store
                // yields 200 with an empty array.
                List<Device> devices = _deviceService.GetAll();
                return Ok(devices.Select(d => d.ToDTO()));
            }
            catch (Exception e)
            {
                // Any failure in the lookup or the mapping is reported as 500, with the raw
                // exception message as the body.
                return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
            }
        }

        [AllowAnonymous]
        [ProducesResponseType(typeof(DeviceDetailDTO), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpGet("{id}/detail")]
        public ObjectResult GetDetail(string id)
        {
            try
            {
                // A null result is turned into KeyNotFoundException, so the catch below answers
                // 404 instead of serializing null.
                Device device = _deviceService.GetById(id);
                if (device == null)
                {
                    throw new KeyNotFoundException("This device was not found");
                }
                // GetDetail returns the detailed shape (ToDetailDTO), while the list endpoint uses
                // ToDTO.
                return Ok(device.ToDetailDTO());
            }
            catch (KeyNotFoundException e)
            {
                return new NotFoundObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
            }
        }

        [AllowAnonymous]
        [ProducesResponseType(typeof(DeviceDetailDTO), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(string), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpPost]
        public ObjectResult Create([FromBody] DeviceDetailDTO newDevice)
        {
            try
            {
                // The string passed here is the paramName argument, so the 400 body is the
                // framework's standard null-argument text with this string embedded as the
                // parameter name.
                if (newDevice == null)
                {
                    throw new ArgumentNullException("Device param is null");
                }
                // The configuration is checked before the device lookup. An unknown
                // configurationId therefore gives 404 even when the identifier is already
                // registered.
                Configuration configuration = _configurationService.GetById(newDevice.configurationId);
                if (configuration == null)
                {
                    throw new KeyNotFoundException("Configuration does not exist");
                }
                // Starts as a blank device. It is replaced by the stored record when the
                // identifier is already known.
                Device device = new Device();
                // Ajout seulement si l'appareil n'existe pas !
                if (_deviceService.IsExistIdentifier(newDevice.identifier))
                {
                    // Only a signed-in user may overwrite a registered device.
                    if (!User.Identity.IsAuthenticated)
                    {
                        // Caught below as InvalidOperationException and returned as 409 Conflict
                        // to anonymous callers.
                        throw new InvalidOperationException("This device already exists");
                    }
                    // The overwritten record keeps its stored Id, Identifier and DateCreation.
                    // Only DateUpdate is stamped.
                    device = _deviceService.GetByIdentifier(newDevice.identifier);
                    device.DateUpdate = DateTime.Now;
                } 
                else
                {
                    // For a new device, only the identifier and creation date are set here. The Id
                    // is left for the service's Create to assign.
                    device.Identifier = newDevice.identifier;
                    device.DateCreation = DateTime.Now;
                }
                // Both branches then take these fields from the request. Configuration holds the
                // label of the looked-up configuration, and ConfigurationId holds its id.
                device.Name = newDevice.name;
                device.Configuration = configuration.Label;
                device.ConfigurationId = newDevice.configurationId;
                device.IpAddressETH = newDevice.ipAddressETH;
                device.IpAddressWLAN = newDevice.ipAddressWLAN;
                device.Connected = newDevice.connected;
                device.ConnectionLevel = newDevice.connectionLevel;
                device.LastConnectionLevel = newDevice.lastConnectionLevel;
                device.BatteryLevel = newDevice.batteryLevel;
                device.LastBatteryLevel = newDevice.lastBatteryLevel;

                // Existence is checked again to choose the path: an Update keyed by the stored
                // device's Id, or a Create for a new identifier. Either way, the response is the
                // summary DTO of the saved record.
                Device deviceCreated = _deviceService.IsExistIdentifier(newDevice.identifier) ? _deviceService.Update(device.Id, device) : _deviceService.Create(device);
                return Ok(deviceCreated.ToDTO());
            }
            catch (ArgumentNullException e)
            {
                // A null body reaches this handler and gets 400.
                return new BadRequestObjectResult(e.Message);
            }
            catch (KeyNotFoundException e)
            {
                // An unknown configuration reaches this handler and gets 404.
                return new NotFoundObjectResult(e.Message);
            }
            catch (InvalidOperationException e)
            {
                // An anonymous attempt to re-register an existing identifier reaches this handler
                // and gets 409.
                return new ConflictObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
            }
        }

        [ProducesResponseType(typeof(DeviceDetailDTO), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpPut]
        public ObjectResult Update([FromBody] DeviceDetailDTO updatedDevice)
        {
            try
            {
                if (updatedDevice == null)
                {
                    throw new ArgumentNullException("Device param is null");
                }
                // The device is found by the id in the body, not by its identifier. That lets this
                // action also change the identifier.
                Device device = _deviceService.GetById(updatedDevice.id);
                if (device == null)
                {
                    throw new KeyNotFoundException("Device does not exist");
                }
                // Only these descriptive and status fields are copied. Configuration,
                // ConfigurationId, Id and the dates keep their stored values, and configuration
                // changes go through UpdateMainInfos.
                device.Name = updatedDevice.name;
                device.Identifier = updatedDevice.identifier;
                device.IpAddressWLAN = updatedDevice.ipAddressWLAN;
                device.IpAddressETH = updatedDevice.ipAddressETH;
                device.Connected = updatedDevice.connected;
                device.ConnectionLevel = updatedDevice.connectionLevel;
                device.LastConnectionLevel = updatedDevice.lastConnectionLevel;
                device.BatteryLevel = updatedDevice.batteryLevel;
                device.LastBatteryLevel = updatedDevice.lastBatteryLevel;

                // Persists the modified record under the id from the body and returns its summary
                // DTO.
                Device deviceUpdated = _deviceService.Update(updatedDevice.id, device);
                return Ok(deviceUpdated.ToDTO());
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message);
            }
            catch (KeyNotFoundException e)
            {
                return new NotFoundObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
            }
        }

        [ProducesResponseType(typeof(DeviceDTO), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpPut("mainInfos")]
        public ObjectResult UpdateMainInfos([FromBody] DeviceDTO deviceIn)
        {
            try
            {
                if (deviceIn == null)
                {
                    throw new ArgumentNullException("Device param is null");
                }
                // The device is checked before the configuration, so a request where both ids are
                // unknown reports "Device does not exist".
                Device device = _deviceService.GetById(deviceIn.id);
                if (device == null)
                {
                    throw new KeyNotFoundException("Device does not exist");
                }
                Configuration configuration = _configurationService.GetById(deviceIn.configurationId);
                if (configuration == null)
                {
                    throw new KeyNotFoundException("Configuration does not exist");
                }
                // Only the name, the connected flag and the configuration (label plus id) change
                // here. The other fields stay as stored.
                device.Name = deviceIn.name;
                device.Connected = deviceIn.connected;
                device.Configuration = configuration.Label;
                device.ConfigurationId = deviceIn.configurationId;
                // The save happens before the MQTT publish. If Update throws, no notification is
                // sent and the caller gets 500.
                Device deviceUpdated = _deviceService.Update(device.Id, device);

                // Send an MQTT message to notify player
                MqttClientService.PublishMessage($"player/{device.Id}",  JsonConvert.SerializeObject(new PlayerMessageDTO() { configChanged = true }));
                // The response carries the saved record, not the incoming DTO.
                return Ok(deviceUpdated.ToDTO());
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message);
            }
            catch (KeyNotFoundException e)
            {
                return new NotFoundObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
            }
        }

        [ProducesResponseType(typeof(string), StatusCodes.Status202Accepted)]
        [ProducesResponseType(typeof(string), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpDelete("{id}")]
        public ObjectResult Delete(string id)
        {
            try
            {
                // Guards against a null route value so the caller gets 400.
                if (id == null)
                {
                    throw new ArgumentNullException("Device param is null");
                }
                // An explicit existence check turns an unknown id into 404 before Remove is
                // called.
                if (!_deviceService.IsExist(id))
                {
                    throw new KeyNotFoundException("Device does not exist");
                }
                _deviceService.Remove(id);
                // A successful delete answers 202 Accepted with a text message rather than 200.
                return new ObjectResult("The device has been deleted") { StatusCode = StatusCodes.Status202Accepted };
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message);
            }
            catch (KeyNotFoundException e)
            {
                return new NotFoundObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
            }
        }
    }
}
