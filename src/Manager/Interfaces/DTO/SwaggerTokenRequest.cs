/*
 * Username and password pair, the fields of an OAuth2 password-flow token request.
 */
namespace Manager.Interfaces.DTO
{
    public class SwaggerTokenRequest
    {
        public string username { get; set; }
        public string password { get; set; }
    }
}
