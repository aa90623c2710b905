/*
 * Event argument carrying an access token and a refresh token, both set at construction and
 * writable afterwards.
 */
using System;

namespace FBoxDataServer.FBoxTokenArgs
{
    public class TokenArgs : EventArgs
    {
        public TokenArgs(string accessToken, string refreshToken)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
        }

        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
