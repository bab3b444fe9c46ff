namespace ManagerService.Service
{
    /// <summary>
    /// The signing secret of the bearer tokens and their lifetime in minutes.
    /// </summary>
    public class TokensSettings
    {
        public string Secret { get; set; }
        public int AccessTokenExpiration { get; set; }
    }
}
