/*
 * Exposes REST endpoints under api/Resource for media resources whose file content is stored as a
 * base64 string in Resource.Data. Resources can be listed, read as metadata, served as raw bytes,
 * uploaded as multipart files, created or edited from JSON, and deleted. Uploading encodes each
 * non-empty form file to base64 and stores it as its own resource. Deleting first walks every
 * section and removes references to the resource: the section image, the map icon, map geo-point
 * images and slider images. Only after all sections are saved back is the resource itself removed.
 * As in the other controllers, ArgumentNullException, KeyNotFoundException,
 * InvalidOperationException and any other exception map to 400, 404, 409 and 500.
 */
using Manager.Interfaces.DTO;
using Manager.Interfaces.Models;
using Manager.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NSwag.Annotations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ManagerService.Controllers
{
    /// <summary>
    /// Authentication is required by default. GetDetail and Show opt out with AllowAnonymous.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [OpenApiTag("Resource", Description = "Resource management")]
    public class ResourceController : ControllerBase
    {
        /// <summary>
        /// Resource store used by every action.
        /// </summary>
        private ResourceDatabaseService _resourceService;
        /// <summary>
        /// Used only by Delete, to load and rewrite sections that may reference the deleted
        /// resource.
        /// </summary>
        private SectionDatabaseService _sectionService;
        private readonly ILogger<ResourceController> _logger;

        /// <summary>
        /// All collaborators come from dependency injection.
        /// </summary>
        public ResourceController(ILogger<ResourceController> logger, ResourceDatabaseService resourceService, SectionDatabaseService sectionService)
        {
            _logger = logger;
            _resourceService = resourceService;
            _sectionService = sectionService;
        }

        [ProducesResponseType(typeof(List<ResourceDTO>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpGet]
        public ObjectResult Get()
        {
            try
            {
                List<Resource> resources = _resourceService.GetAll();
                // The flag passed to ToDTO is true only for ResourceType.Movie resources.
                return Ok(resources.Select(r => r.ToDTO(r.Type == ResourceType.Movie)));
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
            }
        }

        [AllowAnonymous]
        [ProducesResponseType(typeof(ResourceDTO), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpGet("{id}/detail")]
        public ObjectResult GetDetail(string id)
        {
            try
            {
                Resource resource = _resourceService.GetById(id);
                if (resource == null)
                {
                    throw new KeyNotFoundException("This resource was not found");
                }
                // Same Movie-only flag as in the list. An unknown id is turned into 404 by the
                // throw above.
                return Ok(resource.ToDTO(resource.Type == ResourceType.Movie));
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
        [ProducesResponseType(typeof(FileResult), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpGet("{id}")]
        public ActionResult Show(string id)
        {
            try
            {
                Resource resource = _resourceService.GetById(id);
                if (resource == null)
                {
                    throw new KeyNotFoundException("This resource was not found");
                }
                // Data is decoded from base64 before anything is returned. Malformed content
                // throws FormatException, which the generic catch answers with 500.
                byte[] imageBytes = Convert.FromBase64String(resource.Data);

                // The content type is chosen by resource type: Image gives image/png, Flyer gives
                // application/octet-stream, and every other type falls back to image/png.
                if (resource.Type == ResourceType.Image)
                {
                    return new FileContentResult(imageBytes, "image/png");
                }
                else if (resource.Type == ResourceType.Flyer)
                {
                    return new FileContentResult(imageBytes, "application/octet-stream");
                }

                return new FileContentResult(imageBytes, "image/png");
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

        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpPost("upload")]
        [DisableRequestSizeLimit]
        public IActionResult Upload([FromForm] string label, [FromForm] string type)
        {
            try
            {
                // Both form fields are required. If either is missing, the caller gets 400 before
                // any file is read.
                if (label == null || type == null)
                {
                    throw new ArgumentNullException("One of resource params is null");
                }
                ResourceDTO resource = new ResourceDTO();
                // Enum.Parse accepts a member name (case-sensitive) or a numeric string. An
                // unknown name throws ArgumentException, which is not an ArgumentNullException, so
                // it lands in the generic catch as 500.
                resource.type = (ResourceType)Enum.Parse(typeof(ResourceType), type);
                resource.label = label;

                // Collects the saved records so the response lists every resource created by this
                // request.
                List<Resource> medias = new List<Resource>();

                // Every file in the form gets the same label and type. Uploading three files
                // creates three resources that share one label.
                foreach (var file in Request.Form.Files)
                {
                    // Zero-length files are skipped. If every file is empty, or none are sent, the
                    // answer is 200 with an empty list.
                    if (file.Length > 0)
                    {

                        var fileDataToString = ""; // fichier resulté mis en string

                        if (file.Length > 0)
                        {
                            // The whole file is buffered in memory and then base64-encoded, which
                            // grows it by about four thirds. For example, a 3,000,000-byte file
                            // becomes a 4,000,000-character string.
                            using (var ms = new MemoryStream()) // On stock le fichier codé
                            {
                                file.CopyTo(ms);
                                var fileBytes = ms.ToArray();
                                fileDataToString = Convert.ToBase64String(fileBytes);
                            }
                        }

                        // Enregistrement de la Resource 
                        Resource media = new Resource();
                        media.Label = resource.label;
                        media.Type = resource.type;
                        media.DateCreation = DateTime.Now;
                        media.Data = fileDataToString;

                        // Each file is saved as soon as it is encoded. If a later file fails,
                        // earlier ones stay stored while the caller receives 500.
                        Resource mediaCreated = _resourceService.Create(media);
                        medias.Add(mediaCreated);
                    }
                }

                // The DTOs here are built with the parameterless ToDTO, unlike the other read
                // paths.
                return Ok(medias.Select(r => r.ToDTO()));
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message);
            }
            catch (InvalidOperationException e)
            {
                return new ConflictObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
            }
        }

        [ProducesResponseType(typeof(ResourceDTO), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(string), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpPost]
        public ObjectResult Create([FromBody] ResourceDTO newResource)
        {
            try
            {
                if (newResource == null)
                {
                    throw new ArgumentNullException("Resource param is null");
                }
                // The JSON body's data is stored as-is, so it must already be base64 for Show to
                // decode it later.
                Resource resource = new Resource();
                resource.Label = newResource.label;
                resource.Type = newResource.type;
                // The creation date is set on the server, and any value sent by the client is
                // ignored.
                resource.DateCreation = DateTime.Now;
                resource.Data = newResource.data;

                Resource resourceCreated = _resourceService.Create(resource);
                // The Movie flag is taken from the requested type, the same way GetDetail does.
                return Ok(resourceCreated.ToDTO(resource.Type == ResourceType.Movie));
            }
            catch (ArgumentNullException e)
            {
                return new BadRequestObjectResult(e.Message);
            }
            catch (InvalidOperationException e)
            {
                return new ConflictObjectResult(e.Message);
            }
            catch (Exception e)
            {
                return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
            }
        }

        [ProducesResponseType(typeof(ResourceDTO), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(string), StatusCodes.Status500InternalServerError)]
        [HttpPut]
        public ObjectResult Update([FromBody] ResourceDTO updatedResource)
        {
            try
            {
                if (updatedResource == null)
                {
                    throw new ArgumentNullException("Resource param is null");
                }
                // The lookup uses the id in the body, and a missing record becomes 404.
                Resource resource = _resourceService.GetById(updatedResource.id);
                if (resource == null)
                {
                    throw new KeyNotFoundException("Resource does not exist");
                }
                // Label, type and data are replaced. DateCreation keeps its stored value.
                resource.Label = updatedResource.label;
                resource.Type = updatedResource.type;
                resource.Data = updatedResource.data;

                Resource resourceUpdated = _resourceService.Update(updatedResource.id, resource);
                return Ok(resourceUpdated.ToDTO());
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
                if (id == null)
                {
                    throw new ArgumentNullException("Resource param is null");
                }
                // An explicit existence check gives 404 before any section is touched.
                if (!_resourceService.IsExist(id))
                {
                    throw new KeyNotFoundException("Resource does not exist");
                }
                // Every section is loaded, because a reference can sit either in the section's own
                // image fields or inside its JSON Data.
                List<Section> sections = _sectionService.GetAll();
                foreach (Section section in sections)
                {
                    // If it is a media section
                    if (section.ImageId == id)
                    {
                        // Both the id and the source are cleared together, so the section does not
                        // keep a source pointing at a resource that no longer exists.
                        section.ImageId = null;
                        section.ImageSource = null;
                    }
                    // Map and Slider sections keep their content as JSON in section.Data. Other
                    // types are only checked through ImageId above.
                    switch (section.Type)
                    {
                        // Map
                        case SectionType.Map:
                            MapDTO mapSectionData = JsonConvert.DeserializeObject<MapDTO>(section.Data);
                            // A matching map icon id is set to null, and any other icon is left as
                            // is.
                            mapSectionData.iconResourceId = mapSectionData.iconResourceId == id ? null : mapSectionData.iconResourceId;
                            foreach (GeoPointDTO geoPoint in mapSectionData.points)
                            {
                                foreach (ImageGeoPoint image in geoPoint.images)
                                {
                                    // The source is cleared before the id because this test reads
                                    // imageResourceId. Swapping the two lines would null the id
                                    // first, and the source would then be kept.
                                    image.imageSource = image.imageResourceId == id ? null : image.imageSource;
                                    image.imageResourceId = image.imageResourceId == id ? null : image.imageResourceId;
                                }
                            }
                            section.Data = JsonConvert.SerializeObject(mapSectionData);
                            break;
                        // Slider
                        case SectionType.Slider:
                            // Slider images that reference the resource are dropped from the list
                            // rather than nulled. For example, deleting A from images [A, B, A]
                            // leaves [B].
                            SliderDTO sliderSectionData = JsonConvert.DeserializeObject<SliderDTO>(section.Data);
                            List<ImageDTO> images = new List<ImageDTO>();
                            // On supprime toutes les images qui correspondent a l'id donné
                            foreach (ImageDTO image in sliderSectionData.images)
                            {
                                if (image.resourceId != id)
                                {
                                    images.Add(image);
                                }
                            }
                            sliderSectionData.images = images;
                            section.Data = JsonConvert.SerializeObject(sliderSectionData);
                            break;
                    }
                    // Every section is written back, including those that held no reference.
                    _sectionService.Update(section.Id, section);
                }
                // The resource is removed only after all sections are saved. If a section update
                // throws, the resource stays and the caller gets 500.
                _resourceService.Remove(id);
                // A successful delete answers 202 Accepted with a text message.
                return new ObjectResult("The resource has been deleted") { StatusCode = StatusCodes.Status202Accepted };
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
