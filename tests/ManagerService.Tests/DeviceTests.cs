/*
 * Tests device registration and management: a second post of an identifier, the mainInfos update
 * that moves a device to another configuration, and refusal of unknown configurations. The tests
 * use the fixture's signed-in client, except where an anonymous client from the factory shows what
 * a caller without a token may do.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace ManagerService.Tests
{
    public class DeviceTests : ApiTest
    {
        public DeviceTests(ServiceFixture service) : base(service)
        {
        }

        [Fact]
        public async Task DevicesRegisterOncePerIdentifierAndAreManaged()
        {
            string configuration = await CreateConfiguration();
            // This client carries no bearer header, unlike Service.Client.
            var anonymous = Service.Factory.CreateClient();
            // A device registers without a token.
            string id = Id(await Call(HttpMethod.Post, "api/Device", new { identifier = "tablet-1", name = "Entrance", configurationId = configuration, batteryLevel = 80 }, client: anonymous));
            // An anonymous repost of a taken identifier conflicts, and the detail read below shows
            // the name stayed unchanged.
            await Call(HttpMethod.Post, "api/Device", new { identifier = "tablet-1", name = "Taken", configurationId = configuration }, HttpStatusCode.Conflict, anonymous);
            Assert.Equal("Entrance", (await Get($"api/Device/{id}/detail")).GetProperty("name").GetString());
            // The signed-in client posting the same identifier gets the same id back and renames
            // the device instead of conflicting.
            var again = await Post("api/Device", new { identifier = "tablet-1", name = "Entrance hall", configurationId = configuration });
            Assert.Equal(id, Id(again));
            Assert.Single(await List("api/Device"), d => d.GetProperty("name").GetString() == "Entrance hall");
            Assert.DoesNotContain(await List("api/Device"), d => d.GetProperty("name").GetString() == "Entrance");

            // A full update may change the network address and battery level as well as the name.
            await Put("api/Device", new { id, identifier = "tablet-1", name = "Exit", ipAddressWLAN = "10.0.0.7", batteryLevel = 40 });
            var detail = await Get($"api/Device/{id}/detail");
            Assert.Equal("Exit", detail.GetProperty("name").GetString());
            Assert.Equal("10.0.0.7", detail.GetProperty("ipAddressWLAN").GetString());
            Assert.Equal(40, detail.GetProperty("batteryLevel").GetInt32());
            await Get($"api/Device/{NewId()}/detail", HttpStatusCode.NotFound);

            await Delete("api/Device/" + id);
            await Get($"api/Device/{id}/detail", HttpStatusCode.NotFound);
            // Deleting an id that is already gone answers 404 rather than 202.
            await Delete("api/Device/" + id, HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task MainInfosChangeTheConfigurationAndTellThePlayer()
        {
            string first = await CreateConfiguration();
            string second = await CreateConfiguration();
            string id = Id(await Post("api/Device", new { identifier = "tablet-2", name = "Shop", configurationId = first }));

            await Put("api/Device/mainInfos", new { id, name = "Shop desk", connected = true, configurationId = second });

            var detail = await Get($"api/Device/{id}/detail");
            Assert.Equal(second, detail.GetProperty("configurationId").GetString());
            Assert.True(detail.GetProperty("connected").GetBoolean());
            // A mainInfos change is announced on player/{id}, the device's own topic, not on the
            // configuration topic.
            Assert.True((await Service.Message("player/" + id)).GetProperty("configChanged").GetBoolean());
            // Moving a device to an unknown configuration is refused with 404.
            await Put("api/Device/mainInfos", new { id, name = "Shop desk", configurationId = NewId() }, HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task ADeviceNeedsAKnownConfiguration()
        {
            await Post("api/Device", new { identifier = "tablet-3", name = "Lost", configurationId = NewId() }, HttpStatusCode.NotFound);
            // The refused device must not have been stored.
            Assert.DoesNotContain(await List("api/Device"), d => d.GetProperty("name").GetString() == "Lost");
        }
    }
}
