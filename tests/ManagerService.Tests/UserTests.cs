using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ManagerService.Tests
{
    public class UserTests : ApiTest
    {
        public UserTests(ServiceFixture service) : base(service)
        {
        }

        [Fact]
        public async Task SignUpStoresTheHashedPasswordAndRefusesATakenEmail()
        {
            var user = await Post("api/User", new { email = "sign.up@example.org", password = "pass-1" });
            Assert.Equal("sign.up@example.org", user.GetProperty("email").GetString());

            var stored = (await Get("api/User")).EnumerateArray().Single(u => Id(u) == Id(user));
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("pass-1"))), stored.GetProperty("password").GetString());

            await Post("api/User", new { email = "sign.up@example.org", password = "other" }, HttpStatusCode.Conflict);
        }

        [Fact]
        public async Task LogInGivesABearerTokenThatOpensTheProtectedRoutes()
        {
            await Post("api/User", new { email = "log.in@example.org", password = "pass-2" });
            var anonymous = Service.Factory.CreateClient();

            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "log.in@example.org", ["password"] = "pass-2" });
            var token = await Call(HttpMethod.Post, "api/Authentication/Token", form, client: anonymous);
            Assert.Equal("Bearer", token.GetProperty("token_type").GetString());
            Assert.Equal("Manager-api", token.GetProperty("scope").GetString());

            await Call(HttpMethod.Get, "api/User", status: HttpStatusCode.Unauthorized, client: anonymous);
            anonymous.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.GetProperty("access_token").GetString());
            await Call(HttpMethod.Get, "api/User", client: anonymous);

            anonymous.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Service.Token("log.in@example.org", "pass-2"));
            await Call(HttpMethod.Get, "api/User", client: anonymous);
        }

        [Fact]
        public async Task WrongCredentialsAndForeignTokensAreRefused()
        {
            await Post("api/User", new { email = "refused@example.org", password = "pass-3" });
            await Post("api/Authentication/Authenticate", new { email = "refused@example.org", password = "wrong" }, HttpStatusCode.Unauthorized);
            await Post("api/Authentication/Authenticate", new { email = "nobody@example.org", password = "pass-3" }, HttpStatusCode.Unauthorized);

            // The token stored with a user is signed with another key, so it opens nothing.
            var stored = (await Get("api/User")).EnumerateArray().Single(u => u.GetProperty("email").GetString() == "refused@example.org");
            var client = Service.Factory.CreateClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", stored.GetProperty("token").GetString());
            await Call(HttpMethod.Get, "api/User", status: HttpStatusCode.Unauthorized, client: client);
        }

        [Fact]
        public async Task UsersAreListedReadUpdatedAndDeleted()
        {
            string id = Id(await Post("api/User", new { email = "managed@example.org", password = "pass-4" }));
            Assert.Contains(await List("api/User"), u => Id(u) == id);
            Assert.Equal("managed@example.org", (await Get("api/User/" + id)).GetProperty("email").GetString());
            await Get("api/User/" + NewId(), HttpStatusCode.NotFound);

            var updated = await Put("api/User", new { id, email = "renamed@example.org", password = "hash" });
            Assert.Equal("renamed@example.org", updated.GetProperty("email").GetString());
            Assert.Equal("renamed@example.org", (await Get("api/User/" + id)).GetProperty("email").GetString());
            await Put("api/User", new { id = NewId(), email = "ghost@example.org" }, HttpStatusCode.NotFound);

            await Delete("api/User/" + id);
            await Get("api/User/" + id, HttpStatusCode.NotFound);
            await Delete("api/User/" + id, HttpStatusCode.NotFound);
        }
    }
}
