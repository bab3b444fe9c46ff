/*
 * Email and password, matching the two inputs of ProfileLogic.Authenticate.
 */
namespace Manager.Interfaces.DTO
{
    public class LoginDTO
    {
        public string email { get; set; }
        public string password { get; set; }
    }
}
