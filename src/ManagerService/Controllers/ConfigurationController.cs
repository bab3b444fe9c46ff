/*
 * Serves REST endpoints under api/Configuration that list, read, create, update, delete, export
 * and import configurations, handing storage to injected database services for configurations,
 * sections, resources and devices. Each action turns exceptions into status codes:
 * ArgumentNullException to 400, KeyNotFoundException to 404, InvalidOperationException to 409
 * where that catch exists, and anything else to 500 with the exception message. Update and Delete
 * publish an MQTT message on the topic "config/{id}" after the store call. Export walks a
 * configuration's sections and the JSON in their data to gather the media resources they name into
 * one bundle. Import replays such a bundle, writing media, then sections, then the configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Manager.Interfaces.DTO;
using Manager.Interfaces.Models;
using Manager.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Mqtt.Client.AspNetCore.Services;
using Newtonsoft.Json;
using NSwag.Annotations;

namespace ManagerService.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "Configuration", giving the base path api/Configuration;
    /// [Authorize] here applies to every action except the two GETs marked [AllowAnonymous].
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [OpenApiTag("Configuration", Description = "Configuration management")]
    [Authorize]
    public class ConfigurationController : ControllerBase
    {
        /// <summary>
        /// Database services come in through the constructor by dependency injection; each one
        /// handles a single stored entity type used below.
        /// </summary>
        private ConfigurationDatabaseService _configurationService;
        private SectionDatabaseService _sectionService;
        private ResourceDatabaseService _resourceService;
        private DeviceDatabaseService _deviceService;
        private readonly ILogger<ConfigurationController> _logger;

        public ConfigurationController(ILogger<ConfigurationController> logger,
            ConfigurationDatabaseService configurationService,
            SectionDatabaseService sectionService,
            ResourceDatabaseService resourceService,
            DeviceDatabaseService deviceService)
        {
            _logger = logger;
            _configurationService = configurationService;
            _sectionService = sectionService;
            _resourceService = resourceService;
            _deviceService = deviceService;
        }

        /// <summary>
        /// Returns every stored configuration mapped to DTOs, with no filtering or paging, and is
        /// open to anonymous callers.
        /// </summary>
        [AllowAnonymous]
        [ProducesResponseType(typeof(List<ConfigurationDTO>), 200)]
        [ProducesResponseType(typeof(String), 500)]
        [HttpGet]
        public ObjectResult Get()
        {
            try
            {
                List<Configuration> configurations = _configurationService.GetAll();
                return new OkObjectResult(configurations.Select(r => r.ToDTO())); //200
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) //500
                {
                    StatusCode = 500
                };
            }
        }

        /// <summary>
        /// A null from the service is rethrown as KeyNotFoundException so the catch below turns it
        /// into a 404 carrying that message.
        /// </summary>
        [AllowAnonymous]
        [ProducesResponseType(typeof(ConfigurationDTO), 200)]
        [ProducesResponseType(typeof(String), 404)]
        [ProducesResponseType(typeof(String), 500)]
        [HttpGet("{id}")]
        public ObjectResult GetDetail(string id)
        {
            try
            {
                Configuration configuration = _configurationService.GetById(id);

                if (configuration == null)
                {
                    throw new KeyNotFoundException("This configuration was not found");
                }

                return new OkObjectResult(configuration.ToDTO());
            }
            catch (KeyNotFoundException e)
            {
                return new NotFoundObjectResult(e.Message); //404
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) //500
                {
                    StatusCode = 500
                };
            }
        }

        /// <summary>
        /// Builds a new Configuration from the body's label and colors only; the DTO's id and
        /// languages are not copied onto the new entity.
        /// </summary>
        [ProducesResponseType(typeof(ConfigurationDTO), 200)]
        [ProducesResponseType(typeof(String), 400)]
        [ProducesResponseType(typeof(String), 409)]
        [ProducesResponseType(typeof(String), 500)]
        [HttpPost]
        public ObjectResult Create([FromBody]ConfigurationDTO newConfiguration)
        {
            try
            {
                if (newConfiguration == null)
                {
                    // The string given to ArgumentNullException is its parameter name, so the 400
                    // body is the framework's standard null-value message that mentions this text.
                    throw new ArgumentNullException("Configuration param is null");
                }

                Configuration configuration = new Configuration();
                configuration.Label = newConfiguration.label;
                configuration.PrimaryColor = newConfiguration.primaryColor;
                configuration.SecondaryColor = newConfiguration.secondaryColor;
                // Every new configuration starts with these four language codes whatever the
                // request holds; Update is the action that can replace them.
                configuration.Languages = new List<string>
                {
                    "FR",
                    "NL",
                    "EN",
                    "DE"
                };
                // DateTime.Now records server local time, not UTC.
                configuration.DateCreation = DateTime.Now;
                  
                Configuration configurationCreated = _configurationService.Create(configuration);

                return new OkObjectResult(configurationCreated.ToDTO()); //200
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message); //400
            }
            catch (InvalidOperationException e)
            {
                // An InvalidOperationException raised by the calls above is reported as 409
                // Conflict with its message.
                return new ConflictObjectResult(e.Message); //409
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) //500
                {
                    StatusCode = 500
                };
            }
        }

        /// <summary>
        /// The id comes from the body rather than the route, and the record is loaded first so an
        /// unknown id yields 404 before anything is written.
        /// </summary>
        [ProducesResponseType(typeof(ConfigurationDTO), 200)]
        [ProducesResponseType(typeof(String), 400)]
        [ProducesResponseType(typeof(String), 404)]
        [ProducesResponseType(typeof(String), 500)]
        [HttpPut]
        public ObjectResult Update([FromBody]ConfigurationDTO updatedConfiguration)
        {
            try
            {
                if (updatedConfiguration == null)
                {
                    throw new ArgumentNullException("configuration param is null");
                }

                Configuration configuration = _configurationService.GetById(updatedConfiguration.id);

                if (configuration == null)
                {
                    throw new KeyNotFoundException("Configuration does not exist");
                }

                // Only label, colors and languages are overwritten; the stored languages list is
                // replaced wholesale by the request's list, so sending a shorter list drops the
                // others, and DateCreation keeps its stored value.
                configuration.Label = updatedConfiguration.label;
                configuration.PrimaryColor = updatedConfiguration.primaryColor;
                configuration.SecondaryColor = updatedConfiguration.secondaryColor;
                configuration.Languages = updatedConfiguration.languages;

                // The loaded entity with the changes applied is stored under the body's id; the
                // MQTT message below is published only after this returns, so an exception from
                // publishing still gives 500 although the update is already stored.
                Configuration configurationUpdated = _configurationService.Update(updatedConfiguration.id, configuration);

                // send mqtt
                MqttClientService.PublishMessage("config/" + configurationUpdated.Id, JsonConvert.SerializeObject(new PlayerMessageDTO
                {
                    configChanged = true
                }));

                return new OkObjectResult(configurationUpdated.ToDTO()); //200
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message); //400
            }
            catch (KeyNotFoundException e)
            {
                return new NotFoundObjectResult(e.Message); //404
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) //500
                {
                    StatusCode = 500
                };
            }
        }

        /// <summary>
        /// Delete a configuration
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [ProducesResponseType(typeof(String), 202)]
        [ProducesResponseType(typeof(String), 400)]
        [ProducesResponseType(typeof(String), 404)]
        [ProducesResponseType(typeof(String), 500)]
        [HttpDelete("{id}")]
        public ObjectResult Delete(string id)
        {
            try
            {
                if (id == null)
                {
                    throw new ArgumentNullException("Configuration param is null");
                }

                // Existence is checked before any device is touched, so an unknown id returns 404
                // with no device changed.
                if (! _configurationService.IsExist(id))
                {
                    throw new KeyNotFoundException("Configuration does not exist");
                }

                // Remove the configuration has on device assigned
                List<Device> deviceToRemove = _deviceService.GetAllWithConfig(id);

                // Each device linked to this configuration has both the navigation property and
                // the foreign-key id cleared, and is saved one at a time.
                foreach(Device d in deviceToRemove)
                {
                    d.Configuration = null;
                    d.ConfigurationId = null;

                    _deviceService.Update(d.Id, d);
                }

                // The setup is removed once its devices are detached, so a failure in the device
                // loop leaves it in place for a retry.
                _configurationService.Remove(id);

                // Send mqtt
                MqttClientService.PublishMessage("config/" + id, JsonConvert.SerializeObject(new PlayerMessageDTO
                {
                    configChanged = true,
                    isDeleted = true
                }));

                // The deletion message sets isDeleted as well as configChanged, which tells it
                // apart from the message Update sends; 202 is returned although the removal has
                // already completed.
                return new ObjectResult("The configuration has been deleted") //202
                {
                    StatusCode = 202
                };
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message); //400
            }
            catch (KeyNotFoundException e)
            {
                return new NotFoundObjectResult(e.Message); //404
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) //500
                {
                    StatusCode = 500
                };
            }
        }

        /// <summary>
        /// Builds a bundle holding the configuration, all of its sections as DTOs, and the stored
        /// resource records those sections refer to, each resource included at most once.
        /// </summary>
        [ProducesResponseType(typeof(ExportConfigurationDTO), 200)]
        [ProducesResponseType(typeof(String), 400)]
        [ProducesResponseType(typeof(String), 404)]
        [ProducesResponseType(typeof(String), 500)]
        [HttpGet("{id}/export")]
        public ObjectResult Export(string id)
        {
            try
            {
                if (id == null)
                {
                    throw new ArgumentNullException("Configuration param is null");
                }

                Configuration configuration = _configurationService.GetById(id);

                if (configuration == null)
                {
                    throw new KeyNotFoundException("Configuration does not exist");
                }

                // Sections are converted to DTOs first; the resource walk below reads imageId,
                // type and data from these DTOs.
                var sectionsDTO = _sectionService.GetAllFromConfiguration(configuration.Id).Select(s => s.ToDTO()).ToList();

                // Retrieve resources
                List<ResourceDTO> resourcesDTO = new List<ResourceDTO>();
                // Media are gathered from the section image and from the JSON in each section's
                // data. Only Map and Slider data name media; other types add only their section
                // image.
                foreach(SectionDTO sectionDTO in sectionsDTO)
                {
                    //Image
                    if(sectionDTO.imageId != null)
                    {
                        // addResourceToList skips ids it has already collected, so two sections
                        // sharing image id r1 add one entry, and an id with no stored resource
                        // adds nothing.
                        addResourceToList(resourcesDTO, sectionDTO.imageId);
                    }

                    //Data
                    switch (sectionDTO.type)
                    {
                        // Map data is JSON holding an optional icon resource id and a list of
                        // points, each with images that may name a resource; every non-null id
                        // among them is collected.
                        case SectionType.Map:
                            // Map
                            MapDTO mapDTO = JsonConvert.DeserializeObject<MapDTO>(sectionDTO.data);

                            if (mapDTO.iconResourceId != null)
                            {
                                addResourceToList(resourcesDTO, mapDTO.iconResourceId);
                            }

                            foreach (GeoPointDTO geo in mapDTO.points)
                            {
                                foreach (ImageGeoPoint image in geo.images)
                                {
                                    if (image.imageResourceId != null)
                                    {
                                        addResourceToList(resourcesDTO, image.imageResourceId);
                                    }
                                }
                            }
                            break;
                        // Slider data is JSON listing images, each with an optional resource id
                        // that is collected when present.
                        case SectionType.Slider:
                            //Slider
                            SliderDTO slider = JsonConvert.DeserializeObject<SliderDTO>(sectionDTO.data);
                            foreach(ImageDTO image in slider.images)
                            {
                                if (image.resourceId != null)
                                {
                                    addResourceToList(resourcesDTO, image.resourceId);
                                }
                            }
                            break;
                        case SectionType.Puzzle:
                            // Nothing to do
                            break;
                        case SectionType.Video:
                            // Nothing to do
                            break;
                        case SectionType.Memory:
                            // Nothing to do we have no ressources
                            break;
                        case SectionType.MultipleChoice:
                            // Nothing to do we have no resources
                            break;
                        default:
                            break;
                    }
                }

                // ToExportDTO combines the configuration's own fields with the collected section
                // and resource lists.
                ExportConfigurationDTO configurationExport = configuration.ToExportDTO(sectionsDTO, resourcesDTO);

                return new OkObjectResult(configurationExport); //200
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message); //400
            }
            catch (KeyNotFoundException e)
            {
                return new NotFoundObjectResult(e.Message); //404
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) //500
                {
                    StatusCode = 500
                };
            }
        }

        /// <summary>
        /// Recreates a configuration from an Export bundle, keeping the ids it carries; a
        /// configuration already stored under the same id gives 409 before anything is written.
        /// </summary>
        [ProducesResponseType(typeof(string), 202)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(typeof(string), 404)]
        [ProducesResponseType(typeof(string), 409)]
        [ProducesResponseType(typeof(string), 500)]
        [HttpPost("import")]
        public ObjectResult Import([FromBody] ExportConfigurationDTO exportConfiguration)
        {
            try
            {
                if (exportConfiguration == null)
                {
                    throw new ArgumentNullException("File to import is null");
                }

                Configuration configurationExists = _configurationService.GetById(exportConfiguration.id);

                if (configurationExists != null)
                {
                    throw new InvalidOperationException("Configuration already exist in the system");
                }

                Configuration newConfiguration = new Configuration();
                newConfiguration.Id = exportConfiguration.id;
                newConfiguration.Label = exportConfiguration.label;
                newConfiguration.DateCreation = exportConfiguration.dateCreation;
                newConfiguration.PrimaryColor = exportConfiguration.primaryColor;
                newConfiguration.SecondaryColor = exportConfiguration.secondaryColor;
                newConfiguration.Languages = exportConfiguration.languages;

                // Sections whose id already exists are skipped entirely, media included, so
                // running the same import again creates only the missing sections; the IsExist
                // check runs for each section as the loop reaches it.
                foreach(SectionDTO sectionDTO in exportConfiguration.sections.Where(s => ! _sectionService.IsExist(s.id)))
                {
                    Section newSection = new Section();
                    newSection.Id = sectionDTO.id;
                    newSection.Label = sectionDTO.label;
                    newSection.Title = sectionDTO.title;
                    newSection.Description = sectionDTO.description;
                    newSection.Order = sectionDTO.order;
                    newSection.Type = sectionDTO.type;
                    newSection.ImageId = sectionDTO.imageId;
                    newSection.ImageSource = sectionDTO.imageSource;
                    // ConfigurationId is copied from the bundle as it stands, not set from the
                    // imported configuration's id.
                    newSection.ConfigurationId = sectionDTO.configurationId;
                    newSection.IsSubSection = sectionDTO.isSubSection;
                    newSection.ParentId = sectionDTO.parentId;
                    newSection.Data = sectionDTO.data;
                    newSection.DateCreation = sectionDTO.dateCreation;

                    // Image
                    if(newSection.ImageId != null)
                    {
                        // Media are looked up by id only in the bundle's own resource list; when
                        // the id is absent FirstOrDefault gives null and createResource does
                        // nothing.
                        createResource(exportConfiguration.resources.Where(r => r.id == newSection.ImageId).FirstOrDefault());
                    }

                    // Datas
                    switch (sectionDTO.type)
                    {
                        // Map and Slider data are parsed the same way as in Export, so the same
                        // resource ids are found and created.
                        case SectionType.Map:
                            // Map
                            MapDTO mapDTO = JsonConvert.DeserializeObject<MapDTO>(sectionDTO.data);
                            //Icon
                            if (mapDTO.iconResourceId != null)
                            {
                                createResource(exportConfiguration.resources.Where(r => r.id == mapDTO.iconResourceId).FirstOrDefault());
                            }

                            foreach(GeoPointDTO geo in mapDTO.points)
                            {
                                foreach(ImageGeoPoint image in geo.images)
                                {
                                    if(image.imageResourceId != null)
                                    {
                                        createResource(exportConfiguration.resources.Where(r => r.id == image.imageResourceId).FirstOrDefault());
                                    }
                                }
                            }
                            break;
                        case SectionType.Slider:
                            //Slider
                            SliderDTO slider = JsonConvert.DeserializeObject<SliderDTO>(sectionDTO.data);
                            foreach(ImageDTO image in slider.images)
                            {
                                if (image.resourceId != null)
                                {
                                    createResource(exportConfiguration.resources.Where(r => r.id == image.resourceId).FirstOrDefault());
                                }
                            }
                            break;
                        case SectionType.Puzzle:
                            // Nothing to do
                            break;
                        case SectionType.Video:
                            // Nothing to do
                            break;
                        // No MultipleChoice case here, unlike Export; it falls to default and so
                        // also imports no media.
                        case SectionType.Memory:
                            // Nothing to do
                            break;
                        default:
                            break;
                    }

                    // Stored after its media, so a section whose media fail is imported again on a retry.
                    _sectionService.Create(newSection);
                }

                // The setup is stored last: if a section or media step throws, the request returns
                // 500 without it, and a retry imports what is missing.
                _configurationService.Create(newConfiguration);

                return new ObjectResult("The configuration has been successfully imported") //202
                {
                    StatusCode = 202
                };
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message); //400
            }
            catch (KeyNotFoundException e)
            {
                // The code in this method throws no KeyNotFoundException itself; this catch maps
                // one raised by a called service to 404.
                return new NotFoundObjectResult(e.Message); //404
            }
            catch (InvalidOperationException e)
            {
                return new ConflictObjectResult(e.Message); //409
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) //500
                {
                    StatusCode = 500
                };
            }
        }

        /// <summary>
        /// Copies a bundled resource into a new Resource and stores it only when no resource with
        /// that id exists, so a stored resource is left as it is rather than overwritten; a null
        /// argument, from an id missing in the bundle, is ignored.
        /// </summary>
        private void createResource(ResourceDTO resourceExport)
        {
            if(resourceExport != null)
            {
                Resource resource = new Resource();

                resource.Id = resourceExport.id;
                resource.Type = resourceExport.type;
                resource.Label = resourceExport.label;
                resource.DateCreation = resourceExport.dateCreation;
                resource.Data = resourceExport.data;

                if (! _resourceService.IsExist(resourceExport.id))
                {
                    _resourceService.Create(resource);
                }
            }
        }

        /// <summary>
        /// Appends the stored resource for resourceId unless the list already has an entry with
        /// that id, which is how Export avoids duplicates; each call scans the list linearly, ids
        /// with no stored resource are skipped, and the list is changed in place as well as
        /// returned, the callers here using only the in-place change.
        /// </summary>
        private List<ResourceDTO> addResourceToList(List<ResourceDTO> resourceDTOs, string resourceId)
        {
            if(! resourceDTOs.Select(r => r.id).Contains(resourceId))
            {
                Resource resource = _resourceService.GetById(resourceId);
                if(resource != null)
                {
                    resourceDTOs.Add(resource.ToDTO(true));
                }
            }
            return resourceDTOs;
        }
    }
}
