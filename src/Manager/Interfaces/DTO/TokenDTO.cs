/*
 * A token reply using OAuth2 response field names, with the absolute expiration alongside the
 * relative expires_in.
 */
using System;

namespace Manager.Interfaces.DTO
{
    public class TokenDTO
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
        public DateTimeOffset expiration { get; set; }
        public string token_type { get; set; }
        public string scope { get; set; }
    }
}
