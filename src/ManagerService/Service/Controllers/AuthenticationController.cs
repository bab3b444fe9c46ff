/*
 * Issues bearer tokens for email and password credentials that arrive either as a form post or as
 * a JSON body; both routes go through one private Authenticate method. That method lowercases the
 * email, asks TokensService for a token and confirms a user record exists. On success it hands the
 * device and configuration database services to MqttClientService before returning the token.
 * Credential failures return 401, and any other failure returns a problem response naming the
 * email.
 */
using System;
using System.Collections.Generic;
using Manager.Interfaces.DTO;
using Manager.Services;
using ManagerService.Service.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Mqtt.Client.AspNetCore.Services;
using NSwag.Annotations;

namespace ManagerService.Service.Controllers
{
    //https://docs.microsoft.com/fr-fr/aspnet/core/web-api/?view=aspnetcore-2.2
    //https://developer.okta.com/blog/2018/03/23/token-authentication-aspnetcore-complete-guide

    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    [OpenApiTag("Authentication", Description = "Authentication management")]
    public class AuthenticationController : ControllerBase
    {
        private readonly ILogger<AuthenticationController> _logger;
        private readonly TokensService _tokensService;
        private readonly UserDatabaseService _UserDatabaseService;
        private readonly DeviceDatabaseService _DeviceDatabaseService;
        private readonly ConfigurationDatabaseService _ConfigurationDatabaseService;

        public AuthenticationController(ILogger<AuthenticationController> logger,
            TokensService tokensService,
            UserDatabaseService UserDatabaseService,
            DeviceDatabaseService DeviceDatabaseService,
            ConfigurationDatabaseService ConfigurationDatabaseService)
        {
            _logger = logger;
            _tokensService = tokensService;
            _UserDatabaseService = UserDatabaseService;
            _DeviceDatabaseService = DeviceDatabaseService;
            _ConfigurationDatabaseService = ConfigurationDatabaseService;
        }

        /// <summary>
        /// The token is requested first, so a wrong password is rejected with 401 before the user
        /// lookup; if the credentials pass but GetByEmail returns null, the KeyNotFoundException
        /// falls to the general catch and yields a 500 problem, not a 404.
        /// </summary>
        private ObjectResult Authenticate(string email, string password)
        {
            try
            {
                // Both calls use the lowercased email, so the token's email claim is lowercase
                // whatever case the caller typed.
                var token = _tokensService.Authenticate(email.ToLower(), password);
                var u = _UserDatabaseService.GetByEmail(email.ToLower());

                if (u == null)
                {
                    throw new KeyNotFoundException("User not found");
                }

                // This runs only on a successful login, after the token and the user check.
                MqttClientService.SetServices(_DeviceDatabaseService, _ConfigurationDatabaseService);

                return Ok(token);
            }
            catch (UnauthorizedAccessException e)
            {
                _logger?.LogError(e, $"Authentication error for user '{email}': unauthorized access");
                return Unauthorized(e.Message);
            }
            catch (Exception e)
            {
                _logger?.LogError(e, $"Authenticate error for user '{email}'");
                // Problem answers with status 500 and a detail text that repeats the email and the
                // exception message.
                return Problem($"Authenticate error for user '{email}': {e.Message}");
            }
        }

        [AllowAnonymous]
        [HttpPost("Token")]
        [Consumes("application/x-www-form-urlencoded")]
        [ProducesResponseType(typeof(TokenDTO), 200)]
        [ProducesResponseType(typeof(string), 401)]
        [ProducesResponseType(typeof(string), 500)]
        public ObjectResult AuthenticateWithForm([FromForm]SwaggerTokenRequest tokenRequest)
        {
            // The username form field carries the email.
            return Authenticate(tokenRequest.username, tokenRequest.password);
        }

        [AllowAnonymous]
        [HttpPost("Authenticate")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(TokenDTO), 200)]
        [ProducesResponseType(typeof(string), 401)]
        [ProducesResponseType(typeof(string), 500)]
        public ObjectResult AuthenticateWithJson([FromBody]LoginDTO login)
        {
            // Authenticate lowercases the email again, which changes nothing further.
            return Authenticate(login.email.ToLower(), login.password);
        }
    }
}
