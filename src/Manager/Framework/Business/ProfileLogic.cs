using Manager.Services;
using ManagerService.Service.Services;

namespace Manager.Framework.Business
{
    /// <summary>
    /// Checks the users' credentials against the stored users.
    /// </summary>
    public class ProfileLogic
    {
        private readonly UserDatabaseService _userService;

        public ProfileLogic(UserDatabaseService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// True when a stored user has this email and this password.
        /// </summary>
        public bool Authenticate(string email, string password)
        {
            var user = _userService.GetByEmail(email);
            return user != null && user.Password == HashPassword(password);
        }

        /// <summary>
        /// What is stored in place of the password.
        /// </summary>
        public string HashPassword(string password)
        {
            return TokensService.GenerateSHA256String(password);
        }
    }
}
