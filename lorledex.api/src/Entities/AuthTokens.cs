/*
 * Holds an access, refresh and ID token together with an absolute expiry time and a numeric
 * lifetime.
 */
using System;

namespace lorledex.api.Entities
{
    public class AuthTokens
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public string IdToken { get; set; }

        public DateTime Expires { get; set; }

        public double ExpiresIn { get; set; }
    }
}
