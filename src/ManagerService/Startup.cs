/*
 * Wires the service: data services, login logic and token service as singletons, JWT bearer
 * authentication keyed by the Tokens secret, one authorization policy per entry of
 * Security.PoliciesConfiguration, controllers with Newtonsoft JSON, an OpenAPI document with an
 * OAuth2 password flow, then the MQTT client through AddMqttClientHostedService. Configure orders
 * the request pipeline so routing comes before authentication and authorization, with controllers
 * mapped last.
 */
using System.Collections.Generic;
using System.Text;
using Manager.Framework.Business;
using Manager.Services;
using ManagerService.Extensions;
using ManagerService.Service;
using ManagerService.Service.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using NSwag;
using NSwag.AspNetCore;
using NSwag.Generation.Processors.Security;
using VallaRix.Service.Extensions;

namespace ManagerService
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // One instance each for the whole process, shared by all concurrent requests, so these
            // classes must tolerate use from several threads at once.
            services.AddSingleton<ConfigurationDatabaseService>();
            services.AddSingleton<SectionDatabaseService>();
            services.AddSingleton<ResourceDatabaseService>();
            services.AddSingleton<DeviceDatabaseService>();
            services.AddSingleton<UserDatabaseService>();
            services.AddSingleton<ProfileLogic>();
            services.AddSingleton<TokensService>();

            // Tokens are signed by TokensService with this secret and carry no issuer or audience.
            var tokensSection = Configuration.GetSection("Tokens");
            services.Configure<TokensSettings>(tokensSection);
            // Read once at start-up: a missing Tokens section or Secret makes this throw before
            // the host is built.
            var key = Encoding.UTF8.GetBytes(tokensSection.Get<TokensSettings>().Secret);
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(options =>
                {
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = new SymmetricSecurityKey(key),
                        ValidateIssuer = false,
                        ValidateAudience = false
                    };
                });
            services.AddAuthorization(options =>
            {
                foreach (var policy in Security.PoliciesConfiguration)
                {
                    // A policy passes when the user has a Permission claim equal to any one of
                    // that policy's Claims values.
                    options.AddPolicy(policy.Name, builder => builder.RequireClaim(Security.ClaimTypes.Permission, policy.Claims));
                }
            });

            // Newtonsoft replaces System.Text.Json, so request and response JSON follow
            // Newtonsoft's rules.
            services.AddControllers().AddNewtonsoftJson();

            services.AddOpenApiDocument(document =>
            {
                document.Title = "Manager API";
                // The token URL is relative, so Swagger UI posts username and password to
                // api/Authentication/Token on this same host.
                document.AddSecurity("oauth2", new OpenApiSecurityScheme
                {
                    Type = OpenApiSecuritySchemeType.OAuth2,
                    Flows = new OpenApiOAuthFlows
                    {
                        Password = new OpenApiOAuthFlow
                        {
                            TokenUrl = "api/Authentication/Token",
                            Scopes = new Dictionary<string, string> { { Security.Scope, "Manager API" } }
                        }
                    }
                });
                // Ties operations in the document to the oauth2 scheme defined above by its name.
                document.OperationProcessors.Add(new AspNetCoreOperationSecurityScopeProcessor("oauth2"));
            });

            // Kept in static properties of AppSettingsProvider; a missing section leaves the
            // property null.
            AppSettingsProvider.ClientSettings = Configuration.GetSection("MqttClient").Get<ClientSettings>();
            AppSettingsProvider.BrokerHostSettings = Configuration.GetSection("BrokerHost").Get<BrokerHostSettings>();
            services.AddMqttClientHostedService();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Authentication must follow routing and precede authorization, which must precede the
            // endpoints, or the policies see no user.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();

            app.UseOpenApi();
            app.UseSwaggerUi(settings =>
            {
                // The client id that Swagger UI sends in its password flow.
                settings.OAuth2Client = new OAuth2ClientSettings { ClientId = "Manager", AppName = "Manager API" };
            });

            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
