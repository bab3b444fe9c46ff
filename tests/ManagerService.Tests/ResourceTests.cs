/*
 * Covers the resource endpoints: JSON create and update, the detail read, the raw Show route that
 * returns stored bytes with a content type, multipart upload of several files, and deletion that
 * removes a resource's references from section data. Resources are created through CreateResource
 * with base64 text as data and the Image, Movie and Flyer type constants from ApiTest. The
 * deletion test builds a map and a slider that name the resource to be deleted beside one that is
 * kept.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace ManagerService.Tests
{
    public class ResourceTests : ApiTest
    {
        public ResourceTests(ServiceFixture service) : base(service)
        {
        }

        [Fact]
        public async Task ResourcesAreCreatedListedReadAndUpdated()
        {
            string image = await CreateResource(Image, "aW1hZ2U=", "Poster");
            string movie = await CreateResource(Movie, "bW92aWU=", "Clip");

            var listed = await List("api/Resource");
            // The list returns data as null for an image yet returns it in full for a movie, so
            // whether data is listed depends on the type.
            Assert.Equal(JsonValueKind.Null, listed.Single(r => Id(r) == image).GetProperty("data").ValueKind);
            Assert.Equal("bW92aWU=", listed.Single(r => Id(r) == movie).GetProperty("data").GetString());
            Assert.Equal("Poster", (await Get($"api/Resource/{image}/detail")).GetProperty("label").GetString());
            await Get($"api/Resource/{NewId()}/detail", HttpStatusCode.NotFound);

            // An update may change the type as well as the label and data.
            await Put("api/Resource", new { id = image, label = "Flyer", type = Flyer, data = "Zmx5ZXI=" });
            var read = await Get($"api/Resource/{image}/detail");
            Assert.Equal("Flyer", read.GetProperty("label").GetString());
            Assert.Equal(Flyer, read.GetProperty("type").GetInt32());
            // Updating an unknown id answers 404.
            await Put("api/Resource", new { id = NewId(), label = "Ghost" }, HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task ShowGivesTheBytesWithTheContentTypeOfTheType()
        {
            // Each pair is a resource type and the content type Show must answer with; Movie also
            // expects image/png, and Flyer the generic application/octet-stream.
            foreach (var (type, contentType) in new[] { (Image, "image/png"), (Flyer, "application/octet-stream"), (Movie, "image/png") })
            {
                string id = await CreateResource(type, "Ynl0ZXM=");
                // The client is called directly because the content type header must be read, and
                // Call returns only the body.
                var response = await Service.Client.GetAsync("api/Resource/" + id);
                Assert.Equal(contentType, response.Content.Headers.ContentType.MediaType);
                // The body is the stored data as raw bytes, not the base64 text that was posted.
                Assert.Equal("bytes", await response.Content.ReadAsStringAsync());
            }
            await Get("api/Resource/" + NewId(), HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task UploadStoresEachFileUnderTheLabelAndType()
        {
            // The type is sent as the enum name in text, and the one label covers every part under
            // the files field.
            var form = new MultipartFormDataContent
            {
                { new StringContent("Leaflets"), "label" },
                { new StringContent("Flyer"), "type" },
                { new ByteArrayContent(Encoding.UTF8.GetBytes("first")), "files", "first.pdf" },
                { new ByteArrayContent(Encoding.UTF8.GetBytes("second")), "files", "second.pdf" }
            };
            // Upload answers with one resource per file, in the order the files were sent.
            var uploaded = (await Post("api/Resource/upload", form)).EnumerateArray().ToList();

            Assert.Equal(2, uploaded.Count);
            Assert.All(uploaded, r => Assert.Equal("Leaflets", r.GetProperty("label").GetString()));
            Assert.All(uploaded, r => Assert.Equal(Flyer, r.GetProperty("type").GetInt32()));
            // The second entry must hold the bytes of second.pdf, which confirms the order is
            // kept.
            Assert.Equal("second", await Service.Client.GetStringAsync("api/Resource/" + Id(uploaded[1])));

            // A form with no type and no files is refused with 400.
            await Post("api/Resource/upload", new MultipartFormDataContent { { new StringContent("No type"), "label" } }, HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task DeletingAResourceTakesItOutOfTheSectionsThatNameIt()
        {
            string configuration = await CreateConfiguration();
            string gone = await CreateResource(Image, "Z29uZQ==");
            string kept = await CreateResource(Image, "a2VwdA==");
            var map = await CreateSection(configuration, Map);
            // gone is named in the icon, in the first point image with its imageSource, and below
            // in the section's own imageId; kept is named only in the second point image and in
            // the slider.
            var mapFields = WithData(map, new { iconResourceId = gone, points = new[] { new { images = new[] { new { imageResourceId = gone, imageSource = "gone.png" }, new { imageResourceId = kept, imageSource = "kept.png" } } } } });
            // imageId and imageSource are top-level section fields, so they are set on the
            // dictionary beside the serialized data.
            mapFields["imageId"] = gone;
            mapFields["imageSource"] = "gone.png";
            await Put("api/Section", mapFields);
            var slider = await CreateSection(configuration, Slider);
            await Put("api/Section", WithData(slider, new { images = new[] { new { resourceId = gone }, new { resourceId = kept } } }));

            await Delete("api/Resource/" + gone);

            await Get($"api/Resource/{gone}/detail", HttpStatusCode.NotFound);
            var mapRead = await Get("api/Section/" + Id(map));
            // On the section itself both imageId and its paired imageSource must be cleared to
            // null.
            Assert.Equal(JsonValueKind.Null, mapRead.GetProperty("imageId").ValueKind);
            Assert.Equal(JsonValueKind.Null, mapRead.GetProperty("imageSource").ValueKind);
            var mapData = JsonDocument.Parse(mapRead.GetProperty("data").GetString()).RootElement;
            Assert.Equal(JsonValueKind.Null, mapData.GetProperty("iconResourceId").ValueKind);
            var images = mapData.GetProperty("points")[0].GetProperty("images");
            // Inside map data the point image entry stays in place with both fields set to null,
            // so the kept image is still at index 1.
            Assert.Equal(JsonValueKind.Null, images[0].GetProperty("imageResourceId").ValueKind);
            Assert.Equal(JsonValueKind.Null, images[0].GetProperty("imageSource").ValueKind);
            Assert.Equal(kept, images[1].GetProperty("imageResourceId").GetString());
            var sliderData = JsonDocument.Parse((await Get("api/Section/" + Id(slider))).GetProperty("data").GetString()).RootElement;
            // In slider data the whole entry naming gone is removed, leaving only kept.
            Assert.Equal(new[] { kept }, sliderData.GetProperty("images").EnumerateArray().Select(i => i.GetProperty("resourceId").GetString()));

            // A second delete of the same resource answers 404.
            await Delete("api/Resource/" + gone, HttpStatusCode.NotFound);
        }
    }
}
