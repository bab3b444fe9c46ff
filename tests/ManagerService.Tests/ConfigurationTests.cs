/*
 * Exercises the configuration endpoints through the ApiTest helpers: create, list, read and
 * update, not-found answers for unknown ids, deletion and its effect on devices, and the export
 * and import round trip. ConfigurationWithMedia builds one configuration whose map and slider
 * sections name image resources, and both export tests start from it. Several tests read the MQTT
 * message the service publishes on config/{id}, which the fixture's subscriber has queued. The
 * last test checks the swagger document for routes, section-data schemas and the OAuth2 password
 * token URL.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace ManagerService.Tests
{
    public class ConfigurationTests : ApiTest
    {
        public ConfigurationTests(ServiceFixture service) : base(service)
        {
        }

        [Fact]
        public async Task ConfigurationsAreCreatedListedReadAndUpdated()
        {
            var created = await Post("api/Configuration", new { label = "Hall", primaryColor = "#111111", languages = new[] { "EN" } });
            string id = Id(created);
            // Only EN was posted, yet the created configuration must come back with FR, NL, EN, DE
            // in that order, so a create does not take the posted language list.
            Assert.Equal(new[] { "FR", "NL", "EN", "DE" }, created.GetProperty("languages").EnumerateArray().Select(l => l.GetString()));
            Assert.Contains(await List("api/Configuration"), c => Id(c) == id);
            Assert.Equal("#111111", (await Get("api/Configuration/" + id)).GetProperty("primaryColor").GetString());

            // Unlike create, this update must keep the languages as sent, since the read below
            // expects exactly FR, EN.
            await Put("api/Configuration", new { id, label = "Great hall", primaryColor = "#222222", secondaryColor = "#333333", languages = new[] { "FR", "EN" } });
            var read = await Get("api/Configuration/" + id);
            Assert.Equal("Great hall", read.GetProperty("label").GetString());
            Assert.Equal(new[] { "FR", "EN" }, read.GetProperty("languages").EnumerateArray().Select(l => l.GetString()));
            // Message returns the earliest queued message on the topic, so this passes on the
            // first config/{id} message carrying configChanged true, whichever call published it.
            Assert.True((await Service.Message("config/" + id)).GetProperty("configChanged").GetBoolean());
        }

        [Fact]
        public async Task UnknownConfigurationsAreNotFound()
        {
            // A freshly generated ObjectId is an id no stored configuration has, so every route
            // here must answer 404.
            string unknown = NewId();
            await Get("api/Configuration/" + unknown, HttpStatusCode.NotFound);
            await Put("api/Configuration", new { id = unknown, label = "None" }, HttpStatusCode.NotFound);
            await Delete("api/Configuration/" + unknown, HttpStatusCode.NotFound);
            await Get($"api/Configuration/{unknown}/export", HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task DeletingAConfigurationDetachesItsDevices()
        {
            string id = await CreateConfiguration();
            string other = await CreateConfiguration();
            // Two devices on two configurations show that deleting one configuration detaches only
            // the devices that pointed at it.
            string device = Id(await Post("api/Device", new { identifier = "detach-1", name = "Kiosk", configurationId = id }));
            string kept = Id(await Post("api/Device", new { identifier = "detach-2", name = "Kiosk", configurationId = other }));

            await Delete("api/Configuration/" + id);

            await Get("api/Configuration/" + id, HttpStatusCode.NotFound);
            // The detached device still exists, and its configurationId is present as JSON null
            // rather than left out.
            Assert.Equal(JsonValueKind.Null, (await Get($"api/Device/{device}/detail")).GetProperty("configurationId").ValueKind);
            Assert.Equal(other, (await Get($"api/Device/{kept}/detail")).GetProperty("configurationId").GetString());
            // The deletion message carries isDeleted as well as configChanged.
            var message = await Service.Message("config/" + id);
            Assert.True(message.GetProperty("configChanged").GetBoolean());
            Assert.True(message.GetProperty("isDeleted").GetBoolean());
        }

        /// <summary>
        /// A configuration whose sections name media in every place that Export reads, with one
        /// medium named twice and one that names none.
        /// </summary>
        private async Task<(string id, string[] media, string unused)> ConfigurationWithMedia()
        {
            // The image resource is named three times (a map point, the slider list and the
            // slider's imageId), so export can be checked to list it once; unused is named by no
            // section.
            string id = await CreateConfiguration("Exported");
            string image = await CreateResource(Image, "aW1hZ2U=");
            string icon = await CreateResource(Image, "aWNvbg==");
            string point = await CreateResource(Image, "cG9pbnQ=");
            string slide = await CreateResource(Image, "c2xpZGU=");
            string unused = await CreateResource(Image, "dW51c2Vk");

            var map = await CreateSection(id, Map, "Map");
            // The map names media in two places inside data: iconResourceId and the images of each
            // point.
            await Put("api/Section", WithData(map, new { mapType = 0, zoom = 18, iconResourceId = icon, points = new[] { new { images = new[] { new { imageResourceId = point }, new { imageResourceId = image } } } } }));
            var slider = await CreateSection(id, Slider, "Slider");
            var sliderFields = WithData(slider, new { images = new[] { new { resourceId = slide }, new { resourceId = image } } });
            // imageId is a top-level section field rather than part of data, so it is set on the
            // dictionary after WithData has serialized the data.
            sliderFields["imageId"] = image;
            await Put("api/Section", sliderFields);
            // The video section names no media, but it still counts among the three exported
            // sections.
            await CreateSection(id, Video, "Video");
            // The media array is ordered image, icon, point, slide, and the import test relies on
            // index 3 being the slide.
            return (id, new[] { image, icon, point, slide }, unused);
        }

        [Fact]
        public async Task ExportCarriesTheSectionsAndEachNamedMediumOnceWithItsData()
        {
            var (id, media, unused) = await ConfigurationWithMedia();

            var export = await Get($"api/Configuration/{id}/export");

            Assert.Equal(id, Id(export));
            // Three sections: map, slider and video.
            Assert.Equal(3, export.GetProperty("sections").GetArrayLength());
            var resources = export.GetProperty("resources").EnumerateArray().ToList();
            // Comparing the sorted id lists checks both that every named medium is exported and
            // that image, named three times, appears only once.
            Assert.Equal(media.OrderBy(m => m), resources.Select(Id).OrderBy(m => m));
            Assert.DoesNotContain(resources, r => Id(r) == unused);
            Assert.All(resources, r => Assert.False(string.IsNullOrEmpty(r.GetProperty("data").GetString())));
        }

        [Fact]
        public async Task ImportRestoresAnExportOnceAndRefusesItAgain()
        {
            var (id, media, _) = await ConfigurationWithMedia();
            // The raw JSON text is kept so ids can be replaced by plain string substitution.
            string text = (await Get($"api/Configuration/{id}/export")).GetRawText();
            // The same export under new ids stands for one from a store that lacks it.
            var sectionIds = (await Get("api/Section/configuration/" + id)).EnumerateArray().Select(Id);
            var renamed = new System.Collections.Generic.Dictionary<string, string>();
            // Each section id, each medium id and the configuration id is replaced everywhere in
            // the text, so references inside section data and the resources list stay consistent
            // under the new ids.
            foreach (string old in sectionIds.Concat(media).Append(id))
            {
                // renamed maps each old id to its new one and is used below to find the restored
                // objects.
                renamed[old] = NewId();
                text = text.Replace(old, renamed[old]);
            }
            var export = JsonDocument.Parse(text).RootElement;

            // A successful import answers 202 Accepted.
            await Post("api/Configuration/import", export, HttpStatusCode.Accepted);

            Assert.Equal("Exported", (await Get("api/Configuration/" + renamed[id])).GetProperty("label").GetString());
            var sections = await Get("api/Section/configuration/" + renamed[id]);
            Assert.Equal(sectionIds.Select(s => renamed[s]).OrderBy(s => s), sections.EnumerateArray().Select(Id).OrderBy(s => s));
            foreach (string medium in media)
            {
                // Media is the default label CreateResource gives, so each restored resource kept
                // its label.
                Assert.Equal("Media", (await Get($"api/Resource/{renamed[medium]}/detail")).GetProperty("label").GetString());
            }
            // media[3] is the slide; its exported data must equal what was first posted for it,
            // which shows the resource data survived the round trip.
            Assert.Equal("c2xpZGU=", (await Get($"api/Configuration/{renamed[id]}/export")).GetProperty("resources").EnumerateArray().Single(r => Id(r) == renamed[media[3]]).GetProperty("data").GetString());

            // Importing the same export a second time must be refused with 409, since its ids now
            // exist.
            await Post("api/Configuration/import", export, HttpStatusCode.Conflict);
        }

        [Fact]
        public async Task TheApiDescriptionListsTheRoutesAndTheSectionDataSchemas()
        {
            var description = await Get("swagger/v1/swagger.json");
            var paths = description.GetProperty("paths");
            foreach (string path in new[] { "/api/Configuration", "/api/Configuration/{id}/export", "/api/Section/order", "/api/Resource/upload", "/api/Device/mainInfos", "/api/User", "/api/Authentication/Token" })
            {
                Assert.True(paths.TryGetProperty(path, out _), path);
            }
            var schemas = description.GetProperty("components").GetProperty("schemas");
            foreach (string schema in new[] { "MapDTO", "SliderDTO", "VideoDTO", "WebDTO", "MenuDTO", "PlayerMessageDTO", "QuizzDTO" })
            {
                Assert.True(schemas.TryGetProperty(schema, out _), schema);
            }
            // The oauth2 scheme's password flow must point at the token route, which is relative
            // to the service root.
            Assert.Equal("api/Authentication/Token", description.GetProperty("components").GetProperty("securitySchemes").GetProperty("oauth2")
                .GetProperty("flows").GetProperty("password").GetProperty("tokenUrl").GetString());
        }
    }
}
