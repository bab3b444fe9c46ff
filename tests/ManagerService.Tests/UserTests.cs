/*
 * Exercises the user and authentication endpoints through request helpers inherited from ApiTest.
 * Each test signs up a user under its own email, then sends requests either through the helpers'
 * default client or through a fresh client from Service.Factory carrying a bearer token from
 * Service.Token. Unique emails keep the tests from running into the duplicate-email Conflict that
 * the first test checks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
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
            // Getting a token with the new credentials shows that sign-up stored a password that
            // can be checked at log-in.
            await Service.Token("sign.up@example.org", "pass-1");

            // The list gives no password hash nor token.
            var listed = (await Get("api/User")).EnumerateArray().Single(u => Id(u) == Id(user));
            // Assert.Equal compares the property names as an ordered sequence, so an extra field
            // such as a hash, or a change in field order, fails the test.
            Assert.Equal(new[] { "id", "email" }, listed.EnumerateObject().Select(p => p.Name));

            await Post("api/User", new { email = "sign.up@example.org", password = "other" }, HttpStatusCode.Conflict);
        }

        [Fact]
        public async Task LogInGivesABearerTokenThatOpensTheProtectedRoutes()
        {
            await Post("api/User", new { email = "log.in@example.org", password = "pass-2" });
            // A fresh client from the factory has no Authorization header, which lets the test
            // check access both before and after it adds a token.
            var anonymous = Service.Factory.CreateClient();

            // The token route takes form fields named username and password rather than a JSON
            // body, and it answers with token_type, scope and access_token.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "log.in@example.org", ["password"] = "pass-2" });
            var token = await Call(HttpMethod.Post, "api/Authentication/Token", form, client: anonymous);
            Assert.Equal("Bearer", token.GetProperty("token_type").GetString());
            Assert.Equal("Manager-api", token.GetProperty("scope").GetString());

            await Call(HttpMethod.Get, "api/User", status: HttpStatusCode.Unauthorized, client: anonymous);
            anonymous.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.GetProperty("access_token").GetString());
            await Call(HttpMethod.Get, "api/User", client: anonymous);

            // A token from Service.Token must work the same way as one fetched by hand from the
            // token route.
            anonymous.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Service.Token("log.in@example.org", "pass-2"));
            await Call(HttpMethod.Get, "api/User", client: anonymous);
        }

        [Fact]
        public async Task WrongCredentialsAreRefusedWithAMessage()
        {
            await Post("api/User", new { email = "refused@example.org", password = "pass-3" });
            var refused = await Post("api/Authentication/Authenticate", new { email = "refused@example.org", password = "wrong" }, HttpStatusCode.Unauthorized);
            // The refusal body is a bare JSON string, the message, not an object.
            Assert.Equal(JsonValueKind.String, refused.ValueKind);
            // An unknown email gets the same Unauthorized status as a wrong password.
            await Post("api/Authentication/Authenticate", new { email = "nobody@example.org", password = "pass-3" }, HttpStatusCode.Unauthorized);
        }

        [Fact]
        public async Task UsersAreListedReadUpdatedAndDeletedByThemselves()
        {
            string id = Id(await Post("api/User", new { email = "managed@example.org", password = "pass-4" }));
            Assert.Contains(await List("api/User"), u => Id(u) == id);
            Assert.Equal("managed@example.org", (await Get("api/User/" + id)).GetProperty("email").GetString());
            await Get("api/User/" + NewId(), HttpStatusCode.NotFound);

            // The default client gets Forbidden rather than Unauthorized here, so it is signed in,
            // but as a different user.
            await Put("api/User", new { id, email = "taken@example.org", password = "other" }, HttpStatusCode.Forbidden);
            await Delete("api/User/" + id, HttpStatusCode.Forbidden);
            var self = Service.Factory.CreateClient();
            self.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Service.Token("managed@example.org", "pass-4"));

            var updated = await Call(HttpMethod.Put, "api/User", new { id, email = "renamed@example.org" }, client: self);
            Assert.Equal("renamed@example.org", updated.GetProperty("email").GetString());
            Assert.Equal("renamed@example.org", (await Get("api/User/" + id)).GetProperty("email").GetString());
            // The old password still gives a token after the rename, so leaving the password out
            // of an update keeps the stored one.
            self.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Service.Token("renamed@example.org", "pass-4"));
            await Call(HttpMethod.Put, "api/User", new { id, email = "renamed@example.org", password = "pass-5" }, client: self);
            await Service.Token("renamed@example.org", "pass-5");
            // An id with no user gives NotFound rather than Forbidden, even from the other user's
            // client.
            await Put("api/User", new { id = NewId(), email = "ghost@example.org" }, HttpStatusCode.NotFound);

            await Call(HttpMethod.Delete, "api/User/" + id, status: HttpStatusCode.Accepted, client: self);
            await Get("api/User/" + id, HttpStatusCode.NotFound);
            // A second delete of the same id returns NotFound, even though the first delete
            // returned Accepted.
            await Delete("api/User/" + id, HttpStatusCode.NotFound);
        }
    }
}
