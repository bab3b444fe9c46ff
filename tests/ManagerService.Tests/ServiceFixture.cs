/*
 * Hosts the service in process for every test class in the Service collection. InitializeAsync
 * starts MongoStub on a background thread and a mosquitto process on free local ports, waits until
 * both accept connections, then builds the WebApplicationFactory with settings that point the
 * service at them. An MQTT client subscribed to every topic queues each message it receives so
 * tests can read what the service published. The shared HttpClient is signed in as a created user
 * with a bearer token, and ApiTest wraps it in helpers that send JSON, assert the status code and
 * parse the answer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using MQTTnet;
using Xunit;

namespace ManagerService.Tests
{
    /// <summary>
    /// The service as its own start joins it, over the MongoDB stand-in and a mosquitto broker
    /// started on free ports, with a signed-in client and a subscriber to every MQTT topic.
    /// </summary>
    public class ServiceFixture : IAsyncLifetime
    {
        /// <summary>
        /// These credentials both create the user and request the token used by the shared client.
        /// </summary>
        public const string Email = "admin@example.org";
        public const string Password = "admin-password";

        private Process broker;
        private IMqttClient subscriber;
        public WebApplicationFactory<Program> Factory { get; private set; }
        public HttpClient Client { get; private set; }
        /// <summary>
        /// Concurrent because the MQTT handler enqueues while tests read; nothing is ever dequeued,
        /// so each topic keeps its earliest message for the fixture's whole life.
        /// </summary>
        public ConcurrentQueue<(string topic, string payload)> Messages { get; } = new ConcurrentQueue<(string, string)>();

        public async Task InitializeAsync()
        {
            int mongoPort = FreePort();
            // A background thread does not keep the test process alive once the tests end.
            new Thread(() => MongoStub.Program.Main(new[] { mongoPort.ToString() })) { IsBackground = true }.Start();
            int mqttPort = FreePort();
            // Falls back to a PATH lookup when mosquitto is not at the fixed path.
            string mosquitto = File.Exists("/usr/sbin/mosquitto") ? "/usr/sbin/mosquitto" : "mosquitto";
            broker = Process.Start(new ProcessStartInfo(mosquitto, $"-p {mqttPort}") { RedirectStandardError = true, RedirectStandardOutput = true });
            // The factory is built only after both listeners accept connections.
            await WaitForPort(mongoPort);
            await WaitForPort(mqttPort);

            // In-memory settings override the database connection string and the broker port for
            // the hosted service.
            Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
                builder.ConfigureAppConfiguration((context, configuration) => configuration.AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["ConnectionStrings:TabletDb"] = $"mongodb://127.0.0.1:{mongoPort}",
                    ["BrokerHost:Port"] = mqttPort.ToString()
                })));
            Client = Factory.CreateClient();

            subscriber = new MqttClientFactory().CreateMqttClient();
            subscriber.ApplicationMessageReceivedAsync += e =>
            {
                Messages.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
                return Task.CompletedTask;
            };
            await subscriber.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", mqttPort).Build());
            // The # wildcard subscribes to every topic.
            await subscriber.SubscribeAsync("#");

            // The user-creation status is not checked; the token request below asserts 200
            // instead.
            await Client.PostAsJsonAsync("api/User", new { email = Email, password = Password });
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Token(Email, Password));
        }

        public async Task<string> Token(string email, string password)
        {
            // The token is read from the access_token property of the answer.
            var response = await Client.PostAsJsonAsync("api/Authentication/Authenticate", new { email, password });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString();
        }

        /// <summary>
        /// The payload of the first message on the topic, waiting up to ten seconds for it.
        /// </summary>
        public async Task<JsonElement> Message(string topic)
        {
            // 100 tries 100 ms apart give the ten seconds; FirstOrDefault on a tuple yields one
            // with a null topic when nothing matches, which is how absence is detected.
            for (int i = 0; i < 100; i++)
            {
                var found = Messages.FirstOrDefault(m => m.topic == topic);
                if (found.topic != null) return JsonDocument.Parse(found.payload).RootElement;
                await Task.Delay(100);
            }
            throw new TimeoutException("No message on " + topic);
        }

        public async Task DisposeAsync()
        {
            // The subscriber disconnects before the broker process it is connected to is killed.
            await subscriber.DisconnectAsync();
            Factory.Dispose();
            broker.Kill();
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free port; the listener is stopped at once
            // so the stub or broker can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static async Task WaitForPort(int port)
        {
            // Retries every 100 ms for up to 100 attempts, then returns without throwing even if
            // the port never opened.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException)
                {
                    await Task.Delay(100);
                }
            }
        }
    }

    /// <summary>
    /// Every class marked Collection("Service") shares one ServiceFixture, so one service, database
    /// and broker serve all the tests.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Calls on the API for the tests, each checking the status code and giving the JSON answer.
    /// </summary>
    [Collection("Service")]
    public abstract class ApiTest
    {
        protected readonly ServiceFixture Service;

        protected ApiTest(ServiceFixture service)
        {
            Service = service;
        }

        /// <summary>
        /// A body that is already HttpContent, such as a multipart form, is sent as it is; any
        /// other object is sent as JSON.
        /// </summary>
        protected async Task<JsonElement> Call(HttpMethod method, string url, object body = null, HttpStatusCode status = HttpStatusCode.OK, HttpClient client = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null) request.Content = body as HttpContent ?? JsonContent.Create(body);
            var response = await (client ?? Service.Client).SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // On a wrong status the message names the method, the URL, the code received and the
            // body.
            Assert.True(status == response.StatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
            // A body that does not start with { or [ is wrapped as a JSON string, so an empty 202
            // answer yields the string element "" instead of a parse error.
            return text.StartsWith("{") || text.StartsWith("[") ? JsonDocument.Parse(text).RootElement : JsonDocument.Parse(JsonSerializer.Serialize(text)).RootElement;
        }

        protected Task<JsonElement> Get(string url, HttpStatusCode status = HttpStatusCode.OK) => Call(HttpMethod.Get, url, null, status);
        protected async Task<List<JsonElement>> List(string url) => (await Get(url)).EnumerateArray().ToList();
        protected Task<JsonElement> Post(string url, object body, HttpStatusCode status = HttpStatusCode.OK) => Call(HttpMethod.Post, url, body, status);
        protected Task<JsonElement> Put(string url, object body, HttpStatusCode status = HttpStatusCode.OK) => Call(HttpMethod.Put, url, body, status);
        /// <summary>
        /// Deletes expect 202 Accepted by default, not 200.
        /// </summary>
        protected Task<JsonElement> Delete(string url, HttpStatusCode status = HttpStatusCode.Accepted) => Call(HttpMethod.Delete, url, null, status);

        protected async Task<string> CreateConfiguration(string label = "Museum")
        {
            return Id(await Post("api/Configuration", new { label, primaryColor = "#ffffff", secondaryColor = "#000000" }));
        }

        protected Task<JsonElement> CreateSection(string configurationId, int type, string label = "Section")
        {
            return Post("api/Section", new { label, type, configurationId });
        }

        protected async Task<string> CreateResource(int type, string data, string label = "Media")
        {
            return Id(await Post("api/Resource", new { label, type, data }));
        }

        /// <summary>
        /// A section as sent back on update, with its data replaced.
        /// </summary>
        protected static Dictionary<string, object> WithData(JsonElement section, object data)
        {
            // Reads the section into a dictionary of JsonElement values so fields can be set by
            // name and the rest written back as they came.
            var fields = JsonSerializer.Deserialize<Dictionary<string, object>>(section.GetRawText());
            // data is stored as serialized text, matching the string form the API uses for section
            // data.
            fields["data"] = JsonSerializer.Serialize(data);
            return fields;
        }

        protected static string Id(JsonElement element) => element.GetProperty("id").GetString();

        /// <summary>
        /// A freshly generated ObjectId, used as an id that no stored item has.
        /// </summary>
        protected static string NewId() => MongoDB.Bson.ObjectId.GenerateNewId().ToString();

        /// <summary>
        /// The numbers sent as section type for each kind of section; the data defaults in
        /// SectionTests follow them.
        /// </summary>
        protected const int Map = 0, Slider = 1, Video = 2, Web = 3, Menu = 4, Quizz = 5;
        /// <summary>
        /// Resource type numbers; Flyer is 2, the number the upload test reads back after sending
        /// the name Flyer.
        /// </summary>
        protected const int Image = 0, Movie = 1, Flyer = 2;
    }
}
