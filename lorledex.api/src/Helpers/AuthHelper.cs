/*
 * Supplies the editing user name and server region; the name is always the OS account because the
 * local value starts empty, and the region is fixed at AU.
 */
using lorledex.api.Enums;
using System;

namespace lorledex.api.Helpers
{
    public static class AuthHelper
    {
        public static string GetEditingUsername()
        {
            var username = string.Empty;

            return !string.IsNullOrEmpty(username)
                ? username
                : Environment.UserName;
        }

        public static ServerRegionType GetServerRegion()
        {
            return ServerRegionType.AU;
        }
    }
}
