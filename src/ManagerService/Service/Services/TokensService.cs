/*
 * Creates signed JWT bearer tokens and SHA-256 hex digests. The constructor builds one HMAC-SHA256
 * signing credential from the configured secret. Authenticate reuses that credential for every
 * token it issues once ProfileLogic accepts the email and password; each such token holds a single
 * email claim and expires after the configured number of minutes. GenerateToken builds a separate
 * token with its own key, issuer and audience. The two static helpers turn a string into an
 * uppercase hexadecimal SHA-256 hash.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Manager.Framework.Business;
using Manager.Interfaces.DTO;
using Manager.Interfaces.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace ManagerService.Service.Services
{
    /// <summary>
    /// Token authorization service.
    /// </summary>
    public class TokensService
    {
        private readonly ILogger<TokensService> _logger;
        private readonly TokensSettings _tokenSettings;
        private readonly ProfileLogic _profileLogic;
        private readonly SigningCredentials _signingCredentials;

        public TokensService(ILogger<TokensService> logger,
            IOptions<TokensSettings> tokenSettings,
            ProfileLogic profileLogic)
        {
            _logger = logger;
            _tokenSettings = tokenSettings.Value;
            _profileLogic = profileLogic;

            // The secret's UTF-8 bytes become the symmetric key; the credential is built once per
            // service instance and shared by each Authenticate call.
            var key = Encoding.UTF8.GetBytes(_tokenSettings.Secret);
            _signingCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature);
        }

        /// <summary>
        /// Authenticate the user to the application.
        /// </summary>
        /// <param name="email">Email</param>
        /// <param name="password">Password</param>
        /// <returns>Bearer token.</returns>
        public TokenDTO Authenticate(string email, string password)
        {
            try
            {
                var claims = new List<Claim>();
                // The expiry is computed in UTC before the credentials are checked; with
                // AccessTokenExpiration set to 30 it is 30 minutes after now.
                var expiration = DateTime.UtcNow.AddMinutes(_tokenSettings.AccessTokenExpiration);

                bool isUserValid = _profileLogic.Authenticate(email, password);
                if (!isUserValid)
                {
                    // The catch below logs this and rethrows it, and AuthenticationController maps
                    // it to 401.
                    throw new UnauthorizedAccessException();
                }

                // This email is the only identity data in the token, and
                // UserController.IsSignedInAs compares it with the stored account email.
                claims.Add(new Claim(ClaimTypes.Email, email));

                var tokenHandler = new JwtSecurityTokenHandler();
                
                var tokenDescriptor = new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(claims),
                    Expires = expiration,
                    SigningCredentials = _signingCredentials
                };

                var token = tokenHandler.CreateToken(tokenDescriptor);

                // expires_in is in seconds: 30 configured minutes give 1800; expiration is taken
                // from the token's own ValidTo.
                return new TokenDTO
                {
                    access_token = tokenHandler.WriteToken(token),
                    expires_in = _tokenSettings.AccessTokenExpiration * 60,
                    expiration = new DateTimeOffset(token.ValidTo),
                    token_type = "Bearer",
                    scope = Security.Scope
                };
            }
            catch (UnauthorizedAccessException e)
            {
                // Both catches log and then use a bare throw, which keeps the original exception
                // and its stack trace for the caller.
                _logger?.LogError(e, $"Authenticate error for user '{email}': unauthorized access");
                throw;
            }
            catch (Exception e)
            {
                _logger?.LogError(e, $"Authenticate error for user '{email}': {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns the token string typed as object, and CreateUser stores its ToString() result;
        /// validity runs 28 days from local DateTime.Now.
        /// </summary>
        public object GenerateToken(string username)
        {
            var cryptKey = "REPLACE_WITH_TOKEN_SIGNING_KEY_PLACEHOLDER";

            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(cryptKey));

            //This is used as user claims to store in token
            var claims = new Claim[]
            {
                new Claim(ClaimTypes.Name, username),
                new Claim(JwtRegisteredClaimNames.Email, "jane.roe@mail.example"),
                new Claim(ClaimTypes.Role, "Admin")
            };

            var token = new JwtSecurityToken(
                    issuer: "Manager App",
                    audience: "Manager client",
                    claims: claims,
                    notBefore: DateTime.Now,
                    expires: DateTime.Now.AddDays(28),
                    signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256)
                );

            string jwtToken = new JwtSecurityTokenHandler().WriteToken(token);

            return jwtToken;
        }

        /// <summary>
        /// SHA-256 always gives 32 bytes, so the returned string is 64 hex characters.
        /// </summary>
        public static string GenerateSHA256String(string inputString)
        {
            SHA256 sha256 = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(inputString);
            byte[] hash = sha256.ComputeHash(bytes);
            return GetStringFromHash(hash);
        }

        public static string GetStringFromHash(byte[] hash)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // X2 writes two uppercase, zero-padded hex digits per byte: 10 becomes 0A and 255
                // becomes FF.
                result.Append(hash[i].ToString("X2"));
            }
            return result.ToString();
        }

    }
}
