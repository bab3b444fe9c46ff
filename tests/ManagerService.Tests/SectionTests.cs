/*
 * Tests the section endpoints: create with per-type default data and per-language texts, listing
 * by configuration and by parent menu, update, single and per-configuration delete, and the order
 * endpoint. Section data travels as a JSON string in the data field; the Data helper parses it,
 * and updates send the whole section back through WithData. A configuration message is expected
 * after updates and reorders.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace ManagerService.Tests
{
    public class SectionTests : ApiTest
    {
        public SectionTests(ServiceFixture service) : base(service)
        {
        }

        /// <summary>
        /// Parses the string held in a section's data field, since the API sends that field as JSON
        /// text.
        /// </summary>
        private static JsonElement Data(JsonElement section) => JsonDocument.Parse(section.GetProperty("data").GetString()).RootElement;

        [Fact]
        public async Task SectionsAreCreatedListedReadUpdatedAndDeleted()
        {
            string configuration = await CreateConfiguration();
            var map = await CreateSection(configuration, Map, "Map");
            // A new section gets one title and one description entry per language, sorted DE, EN,
            // FR, NL, so index 1 is the English one.
            Assert.Equal(new[] { "DE", "EN", "FR", "NL" }, map.GetProperty("title").EnumerateArray().Select(t => t.GetProperty("language").GetString()));
            Assert.Equal("Title in english", map.GetProperty("title")[1].GetProperty("value").GetString());
            Assert.Equal(new[] { "DE", "EN", "FR", "NL" }, map.GetProperty("description").EnumerateArray().Select(t => t.GetProperty("language").GetString()));
            // The order follows creation within the configuration: the map gets 0 and the menu
            // created next gets 1.
            Assert.Equal(0, map.GetProperty("order").GetInt32());
            Assert.Equal(18, Data(map).GetProperty("zoom").GetInt32());
            Assert.Equal(0, Data(map).GetProperty("points").GetArrayLength());

            var menu = await CreateSection(configuration, Menu, "Menu");
            Assert.Equal(1, menu.GetProperty("order").GetInt32());
            // A sub-section is tied to its menu through isSubSection and parentId.
            var child = await Post("api/Section", new { label = "Child", type = Web, configurationId = configuration, isSubSection = true, parentId = Id(menu) });

            // Listing by configuration gives the top-level sections in order; the child appears
            // only under its menu's subsections and is left out of the general list too.
            Assert.Equal(new[] { Id(map), Id(menu) }, (await Get("api/Section/configuration/" + configuration)).EnumerateArray().Select(Id));
            Assert.Equal(new[] { Id(child) }, (await Get($"api/Section/{Id(menu)}/subsections")).EnumerateArray().Select(Id));
            Assert.Contains(await List("api/Section"), s => Id(s) == Id(map));
            Assert.DoesNotContain(await List("api/Section"), s => Id(s) == Id(child));
            // An unknown configuration answers 404 rather than an empty list.
            await Get("api/Section/configuration/" + NewId(), HttpStatusCode.NotFound);

            // A non-section field is changed by name on the dictionary, beside the replaced data.
            var fields = WithData(map, new { zoom = 12, points = new object[0] });
            fields["label"] = "Park map";
            await Put("api/Section", fields);
            var read = await Get("api/Section/" + Id(map));
            Assert.Equal("Park map", read.GetProperty("label").GetString());
            Assert.Equal(12, Data(read).GetProperty("zoom").GetInt32());
            Assert.True((await Service.Message("config/" + configuration)).GetProperty("configChanged").GetBoolean());

            await Delete("api/Section/" + Id(map));
            await Get("api/Section/" + Id(map), HttpStatusCode.NotFound);
            // Deleting the same section again answers 404.
            await Delete("api/Section/" + Id(map), HttpStatusCode.NotFound);

            // Deleting by configuration removes every section in it, the child included, and the
            // list afterwards is an empty array rather than 404.
            await Delete("api/Section/configuration/" + configuration);
            Assert.Equal(0, (await Get("api/Section/configuration/" + configuration)).GetArrayLength());
            await Get("api/Section/" + Id(child), HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task EachTypeStartsWithItsOwnData()
        {
            string configuration = await CreateConfiguration();
            Assert.Equal(0, Data(await CreateSection(configuration, Slider)).GetProperty("images").GetArrayLength());
            // Video and web sections start with an empty source string rather than null.
            Assert.Equal("", Data(await CreateSection(configuration, Video)).GetProperty("source").GetString());
            Assert.Equal("", Data(await CreateSection(configuration, Web)).GetProperty("source").GetString());
            Assert.Equal(0, Data(await CreateSection(configuration, Menu)).GetProperty("sections").GetArrayLength());
            Assert.Equal(0, Data(await CreateSection(configuration, Quizz)).GetProperty("questions").GetArrayLength());
        }

        [Fact]
        public async Task ASectionNeedsAConfigurationAndAKnownId()
        {
            // A section without configurationId is a 400, while an unknown configurationId is a
            // 404.
            await Post("api/Section", new { label = "Orphan", type = Map }, HttpStatusCode.BadRequest);
            await Post("api/Section", new { label = "Lost", type = Map, configurationId = NewId() }, HttpStatusCode.NotFound);
            await Put("api/Section", new { id = NewId(), label = "Ghost" }, HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task ReorderChangesOnlyTheOrdersAndNothingWhenAnIdIsUnknown()
        {
            string configuration = await CreateConfiguration();
            var first = await CreateSection(configuration, Video, "First");
            var second = await CreateSection(configuration, Web, "Second");

            // Each entry also carries a new label, but the reads below show only the order is
            // applied and the label stays as it was.
            await Put("api/Section/order", new[]
            {
                new { id = Id(first), label = "Renamed", order = 1, configurationId = configuration },
                new { id = Id(second), label = "Renamed", order = 0, configurationId = configuration }
            });
            var read = await Get("api/Section/" + Id(first));
            Assert.Equal(1, read.GetProperty("order").GetInt32());
            Assert.Equal("First", read.GetProperty("label").GetString());
            Assert.Equal(0, (await Get("api/Section/" + Id(second))).GetProperty("order").GetInt32());
            Assert.True((await Service.Message("config/" + configuration)).GetProperty("configChanged").GetBoolean());

            // One unknown id makes the whole request fail with 404, and the known section keeps
            // order 1, so nothing is written when any id is unknown.
            await Put("api/Section/order", new[]
            {
                new { id = Id(first), label = "First", order = 7, configurationId = configuration },
                new { id = NewId(), label = "Ghost", order = 8, configurationId = configuration }
            }, HttpStatusCode.NotFound);
            Assert.Equal(1, (await Get("api/Section/" + Id(first))).GetProperty("order").GetInt32());
        }
    }
}
