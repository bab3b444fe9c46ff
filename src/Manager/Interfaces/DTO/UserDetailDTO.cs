/*
 * A user's id and email only, without password or token, as User.ToDTO gives them.
 */
namespace Manager.Interfaces.DTO
{
    public class UserDetailDTO
    {
        public string id { get; set; }
        public string email { get; set; }
    }
}
