/*
 * Exposes section records over an HTTP API under api/[controller], reading and writing them
 * through the injected SectionDatabaseService and checking configurations through
 * ConfigurationDatabaseService. Every action wraps its work in try/catch and turns exceptions into
 * status codes: ArgumentNullException becomes 400, KeyNotFoundException 404,
 * InvalidOperationException 409 (Create only), and anything else 500 with the exception message as
 * the body. Create fills a new section with default translations, an order index and a
 * type-specific JSON payload. Update and UpdateOrder then publish a configChanged message on the
 * MQTT topic "config/{configurationId}". The last group of GET actions return only a type name and
 * exist to carry response-type metadata.
 */
using Manager.Framework.Utils;
using Manager.Interfaces.DTO;
using Manager.Interfaces.Models;
using Manager.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Mqtt.Client.AspNetCore.Services;
using Newtonsoft.Json;
using NSwag.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManagerService.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller unless it carries AllowAnonymous; only
    /// GetFromConfiguration and GetDetail do.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [OpenApiTag("Section", Description = "Section management")]
    public class SectionController : ControllerBase
    {
        /// <summary>
        /// Section storage used by every action except the type-name endpoints at the end.
        /// </summary>
        private SectionDatabaseService _sectionService;
        /// <summary>
        /// Used only to check that a configuration id exists, in GetFromConfiguration and Create.
        /// </summary>
        private ConfigurationDatabaseService _configurationService;
        /// <summary>
        /// Injected but not called by any action in this class.
        /// </summary>
        private readonly ILogger<SectionController> _logger;
    
        /// <summary>
        /// All three dependencies are supplied by the ASP.NET Core container when a request is
        /// routed here.
        /// </summary>
        public SectionController(ILogger<SectionController> logger, SectionDatabaseService sectionService, ConfigurationDatabaseService configurationService)
        {
            _logger = logger;

            _sectionService = sectionService;
            _configurationService = configurationService;
        }
    
        /// <summary>
        /// Get sections
        /// </summary>
        [ProducesResponseType(typeof(List<SectionDTO>), 200)]
        [ProducesResponseType(typeof(string), 500)]
        [HttpGet]
        public ObjectResult Get()
        {
            try
            {
                // Returns every section across all configurations.
                List<Section> result = _sectionService.GetAll();
    
                // Select is deferred, so ToDTO runs when the response is serialized after the
                // action returns, outside this try block.
                return new OkObjectResult(result.Select(r => { return r.ToDTO(); }));
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = 500 };
            }
        }
    
        /// <summary>
        /// Get configuration sections
        /// </summary>
        [AllowAnonymous]
        [ProducesResponseType(typeof(List<SectionDTO>), 200)]
        [ProducesResponseType(typeof(string), 500)]
        [ProducesResponseType(typeof(string), 400)]
        [HttpGet("configuration/{id}")]
        public ObjectResult GetFromConfiguration(string id)
        {
            try
            {
                // With the {id} route segment this null check is a guard; the string given to
                // ArgumentNullException is its parameter name, so the 400 body is the framework's
                // standard null-argument text containing it.
                if (id == null)
                {
                    throw new ArgumentNullException("Param is null");
                }
    
                // An unknown configuration gives 404 here rather than an empty list.
                if (_configurationService.IsExist(id))
                {
                    // Returns the sections stored under this configuration id; the same call gives
                    // Create its order index.
                    List<Section> result = _sectionService.GetAllFromConfiguration(id);
    
                    return new OkObjectResult(result.Select(r => { return r.ToDTO(); }));
                }
                else
                {
                    return new NotFoundObjectResult("Configuration not found");
                }
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = 500 };
            }
        }
    
        /// <summary>
        /// Delete all sections of a configuration
        /// </summary>
        [ProducesResponseType(typeof(string), 202)]
        [ProducesResponseType(typeof(string), 500)]
        [ProducesResponseType(typeof(string), 400)]
        [HttpDelete("configuration/{id}")]
        public ObjectResult DeleteAllForConfiguration(string id)
        {
            try
            {
                // Unlike GetFromConfiguration, the configuration is not looked up first, so an
                // unknown id still reaches the delete and answers 202.
                if (id == null)
                {
                    throw new ArgumentNullException("Param is null");
                }
    
                // No MQTT message is published after this bulk delete, unlike Update and
                // UpdateOrder.
                _sectionService.DeleteAllFromConfiguration(id);
    
                return new ObjectResult("All section from the specified configuration has been deleted") { StatusCode = 202 };
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = 500 };
            }
        }
    
        /// <summary>
        /// Get section subsections
        /// </summary>
        [ProducesResponseType(typeof(List<object>), 200)]
        [ProducesResponseType(typeof(string), 500)]
        [ProducesResponseType(typeof(string), 400)]
        [HttpGet("{id}/subsections")]
        public ObjectResult GetAllSectionSubSections(string id)
        {
            try
            {
                if (id == null)
                {
                    throw new ArgumentNullException("Param is null");
                }
    
                // The parent section id is not checked for existence, so an unknown id reaches the
                // service call directly.
                List<Section> result = _sectionService.GetAllSubSection(id);
    
                return new OkObjectResult(result.Select(r => { return r.ToDTO(); }));
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = 500 };
            }
        }
    
        /// <summary>
        /// Get a section
        /// </summary>
        [AllowAnonymous]
        [ProducesResponseType(typeof(SectionDTO), 200)]
        [ProducesResponseType(typeof(string), 404)]
        [ProducesResponseType(typeof(string), 500)]
        [HttpGet("{id}")]
        public ObjectResult GetDetail(string id)
        {
            try
            {
                // A null result from the service is turned into KeyNotFoundException so the shared
                // catch maps it to 404.
                Section section = _sectionService.GetById(id);
    
                if (section == null)
                {
                    throw new KeyNotFoundException("This section was not found");
                }
    
                return new OkObjectResult(section.ToDTO());
            }
            catch (KeyNotFoundException e)
            {
                return new NotFoundObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = 500 };
            }
        }

        
        /// <summary>
        /// Add a new section
        /// </summary>
        [ProducesResponseType(typeof(SectionDTO), 200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(typeof(string), 404)]
        [ProducesResponseType(typeof(string), 409)]
        [ProducesResponseType(typeof(string), 500)]
        [HttpPost]
        public ObjectResult Create([FromBody] SectionDTO newSection)
        {
            try
            {
                // Checks run in order: missing body gives 400, missing configurationId gives 400,
                // unknown configuration gives 404, before any section is built.
                if (newSection == null)
                    throw new ArgumentNullException("Section param is null");
    
                if (newSection.configurationId == null)
                    throw new ArgumentNullException("Configuration param is null");
    
                if (!_configurationService.IsExist(newSection.configurationId))
                    throw new KeyNotFoundException("Configuration does not exist");
    
                // Id is not copied from the DTO; ToDTO on the returned sectionCreated supplies the
                // stored identity.
                Section section = new Section();
    
                section.Label = newSection.label;
    
                section.ImageId = newSection.imageId;
                section.ImageSource = newSection.imageSource;
                section.ConfigurationId = newSection.configurationId;
    
                // Local server time, not UTC.
                section.DateCreation = DateTime.Now;
    
                // IsSubSection and ParentId are copied as sent; nothing here checks that the
                // parent exists or belongs to the same configuration.
                section.IsSubSection = newSection.isSubSection;
                section.ParentId = newSection.parentId;
    
                section.Type = newSection.type;
    
                // Any title or description in the request body is ignored; both lists are rebuilt
                // from the placeholder loop below.
                section.Title = new List<TranslationDTO>();
                section.Description = new List<TranslationDTO>();
    
                //Order = Index of the new last item
                section.Order = _sectionService.GetAllFromConfiguration(newSection.configurationId).Count;
    
                // Each new section gets exactly one title and one description for each of these
                // four language codes.
                List<string> langues = new List<string>()
                {
                    { "FR" },
                    { "NL" },
                    { "EN" },
                    { "DE" }
                };
    
    
                foreach (string langue in langues)
                {
                    TranslationDTO newTitle = new TranslationDTO();
                    TranslationDTO newDescription = new TranslationDTO();
    
                    // ToUpper leaves these already upper-case codes unchanged, so each switch case
                    // below is reached exactly once.
                    newTitle.language = langue.ToUpper();
                    newDescription.language = langue.ToUpper();
                    switch (langue.ToUpper())
                    {
                        case "FR":
                            newTitle.value = "Titre en français";
                            newDescription.value = "Description en français";
                            break;
                        case "EN":
                            newTitle.value = "Title in english";
                            newDescription.value = "Description en anglais";
                            break;
                        case "NL":
                            newTitle.value = "Titre in dutch";
                            newDescription.value = "Description en néerlandais";
                            break;
                        case "DE":
                            newTitle.value = "Titre en allemand";
                            newDescription.value = "Description en allemand";
                            break;
                    }
    
                    section.Title.Add(newTitle);
                    section.Description.Add(newDescription);
                }
    
    
                // Sorting by language code stores the entries as DE, EN, FR, NL, whatever the
                // order of the list above.
                section.Title = section.Title.OrderBy(t => t.language).ToList();
                section.Description = section.Description.OrderBy(d => d.language).ToList();
    
                // Each handled type gets an empty JSON payload of its DTO; a type not listed here
                // leaves Data unassigned before Create.
                switch (newSection.type)
                {
                    case SectionType.Map:
                        MapDTO mapDto = new MapDTO();
                        // Map sections start in hybrid mode at zoom 18 with no points.
                        mapDto.mapType = MapTypeApp.hybrid;
                        mapDto.zoom = 18;
                        mapDto.points = new List<GeoPointDTO>();
                        section.Data = JsonConvert.SerializeObject(mapDto);
                        break;
                    case SectionType.Slider:
                        SliderDTO sliderDto = new SliderDTO();
                        sliderDto.images = new List<ImageDTO>();
                        section.Data = JsonConvert.SerializeObject(sliderDto);
                        break;
                    case SectionType.Video:
                        VideoDTO videoDto = new VideoDTO();
                        // Video and Web payloads start with an empty source string.
                        videoDto.source = "";
                        section.Data = JsonConvert.SerializeObject(videoDto);
                        break;
                    case SectionType.Web:
                        WebDTO webDto = new WebDTO();
                        webDto.source = "";
                        section.Data = JsonConvert.SerializeObject(webDto);
                        break;
                    case SectionType.Menu:
                        MenuDTO menuDto = new MenuDTO();
                        menuDto.sections = new List<SectionDTO>();
                        section.Data = JsonConvert.SerializeObject(menuDto);
                        break;
                    case SectionType.Quizz:
                        QuizzDTO quizzDto = new QuizzDTO();
                        quizzDto.questions = new List<QuestionDTO>();
                        section.Data = JsonConvert.SerializeObject(quizzDto);
                        break;
                }
    
                // An InvalidOperationException thrown while storing is answered with 409 by the
                // catch below.
                Section sectionCreated = _sectionService.Create(section);
    
    
                return new OkObjectResult(sectionCreated.ToDTO());
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message);
            }
            catch (KeyNotFoundException e)
            {
                return new NotFoundObjectResult(e.Message);
            }
            catch (InvalidOperationException e)
            {
                return new ConflictObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = 500 };
            }
        }
    
        /// <summary>
        /// Update a section
        /// </summary>
        [ProducesResponseType(typeof(SectionDTO), 200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(typeof(string), 404)]
        [ProducesResponseType(typeof(string), 500)]
        [HttpPut]
        public ObjectResult Update([FromBody] SectionDTO updatedSection)
        {
            try
            {
                if (updatedSection == null)
                    throw new ArgumentNullException("Section param is null");
    
                // The DTO must carry the id of an existing section; a null result is answered with
                // 404.
                Section section = _sectionService.GetById(updatedSection.id);
    
                if (section == null)
                    throw new KeyNotFoundException("Section does not exist");
    
                // Every editable field is overwritten from the DTO, including null values; Order
                // and DateCreation are not touched, so reordering goes through UpdateOrder.
                section.Label = updatedSection.label;
                section.Title = updatedSection.title;
                section.Description = updatedSection.description;
                section.Type = updatedSection.type;
                section.ImageId = updatedSection.imageId;
                section.ImageSource = updatedSection.imageSource;
                // The configuration id is taken as sent and not validated, so a section can be
                // moved to any id string.
                section.ConfigurationId = updatedSection.configurationId;
                section.IsSubSection = updatedSection.isSubSection;
                section.ParentId = updatedSection.parentId;
                // Data is stored as the raw string from the client; it is not checked against the
                // section type.
                section.Data = updatedSection.data;
                
                // The topic below uses the ConfigurationId of the record returned by the service,
                // so it follows the new configuration when the section was moved.
                Section sectionUpdated = _sectionService.Update(updatedSection.id, section);

                // Subscribers to "config/{configurationId}" receive {configChanged: true}; the
                // message has no section id, so receivers only learn that something in that
                // configuration changed.
                MqttClientService.PublishMessage("config/" + sectionUpdated.ConfigurationId, JsonConvert.SerializeObject(new PlayerMessageDTO() { configChanged = true }));
    
                return new OkObjectResult(sectionUpdated.ToDTO());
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
                return new ObjectResult(e.Message) { StatusCode = 500 };
            }
        }
    
        /// <summary>
        /// Update sections order
        /// </summary>
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(typeof(string), 404)]
        [ProducesResponseType(typeof(string), 500)]
        [HttpPut("order")]
        public ObjectResult UpdateOrder([FromBody] List<SectionDTO> updatedSectionsOrder)
        {
            try
            {
                if (updatedSectionsOrder == null)
                {
                    throw new ArgumentNullException("Sections param is null");
                }
    
                // The first pass checks every id before any write, so one unknown id gives 404 and
                // leaves all orders unchanged.
                foreach (SectionDTO updatedSectionDto in updatedSectionsOrder)
                {
                    if (!_sectionService.IsExist(updatedSectionDto.id))
                    {
                        throw new KeyNotFoundException("Section " + updatedSectionDto.label + " with id " + updatedSectionDto.id + " does not exist");
                    }
                }
    
                // Only Order is written here; the other fields in each DTO are ignored and the
                // stored values are kept. Each section is read and written separately, with no
                // transaction around the loop.
                foreach (SectionDTO updatedSectionDto in updatedSectionsOrder)
                {
                    Section section = _sectionService.GetById(updatedSectionDto.id);
                    // Order values are stored as sent, with no check for gaps or duplicates; for
                    // example three DTOs with orders 2, 0, 1 store exactly those values.
                    section.Order = updatedSectionDto.order;
    
                    _sectionService.Update(section.Id, section);
                }

                // An empty list does no writes and publishes nothing, yet still returns 200.
                if (updatedSectionsOrder.Count > 0)
                {
                    // A single message is published, to the configuration of the first DTO;
                    // sections from other configurations in the same list trigger no message of
                    // their own.
                    MqttClientService.PublishMessage("config/" + updatedSectionsOrder[0].configurationId, JsonConvert.SerializeObject(new PlayerMessageDTO() { configChanged = true }));
                }
    
                return new ObjectResult("Sections order has been successfully modified") { StatusCode = 200 };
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
                return new ObjectResult(e.Message) { StatusCode = 500 };
            }
        }
    
        /// <summary>
        /// Delete a section
        /// </summary>
        [ProducesResponseType(typeof(string), 202)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(typeof(string), 404)]
        [ProducesResponseType(typeof(string), 500)]
        [HttpDelete("{id}")]
        public ObjectResult Delete(string id)
        {
            try
            {
                // The two checks give 400 for a null id and 404 for an unknown one before Remove
                // is called.
                if (id == null)
                    throw new ArgumentNullException("Section param is null");
    
                if (!_sectionService.IsExist(id))
                    throw new KeyNotFoundException("Section does not exist");
    
                // Orders of the remaining sections are not renumbered, and no MQTT message is
                // published.
                _sectionService.Remove(id);
    
                return new ObjectResult("The section has been deleted") { StatusCode = 202 };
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
                return new ObjectResult(e.Message) { StatusCode = 500 };
            }
        }
    
    
        /// <summary>
        /// ProducesResponseType puts MapDTO into the generated OpenAPI document, while the body
        /// actually returned is just the string "MapDTO"; the actions below follow the same pattern
        /// for the other DTO types.
        /// </summary>
        [ProducesResponseType(typeof(MapDTO), 200)]
        [HttpGet("MapDTO")]
        public ObjectResult GetMapDTO()
        {
            return new ObjectResult("MapDTO") { StatusCode = 200 };
        }
    
        [ProducesResponseType(typeof(SliderDTO), 200)]
        [HttpGet("SliderDTO")]
        public ObjectResult GetSliderDTO()
        {
            return new ObjectResult("SliderDTO") { StatusCode = 200 };
        }
    
        [ProducesResponseType(typeof(VideoDTO), 200)]
        [HttpGet("VideoDTO")]
        public ObjectResult GetVideoDTO()
        {
            return new ObjectResult("VideoDTO") { StatusCode = 200 };
        }
    
        [ProducesResponseType(typeof(WebDTO), 200)]
        [HttpGet("WebDTO")]
        public ObjectResult GetWebDTO()
        {
            return new ObjectResult("WebDTO") { StatusCode = 200 };
        }
    
        [ProducesResponseType(typeof(MenuDTO), 200)]
        [HttpGet("MenuDTO")]
        public ObjectResult GetMenuDTO()
        {
            return new ObjectResult("MenuDTO") { StatusCode = 200 };
        }
    
        /// <summary>
        /// This action has no Get prefix, unlike its neighbours; its route is still
        /// "PlayerMessageDTO".
        /// </summary>
        [ProducesResponseType(typeof(PlayerMessageDTO), 200)]
        [HttpGet("PlayerMessageDTO")]
        public ObjectResult PlayerMessageDTO()
        {
            return new ObjectResult("PlayerMessageDTO") { StatusCode = 200 };
        }
    
        /// <summary>
        /// QuizzDTO is the payload type Create serializes for Quizz sections.
        /// </summary>
        [ProducesResponseType(typeof(QuizzDTO), 200)]
        [HttpGet("QuizzDTO")]
        public ObjectResult GetQuizzDTO()
        {
            return new ObjectResult("QuizzDTO") { StatusCode = 200 };
        }
    }
}
