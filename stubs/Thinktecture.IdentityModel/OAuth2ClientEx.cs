// Stand-in for the members of Thinktecture.IdentityModel that TokenManager, AppServerAccessor and
// BoxServerAccessor call; that package is not served. Token requests hand on to IdentityModel 4.3.0.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.Client;

namespace Thinktecture.IdentityModel.Clients
{
    public class OAuth2ClientEx
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string address;
        private readonly string clientId;
        private readonly string clientSecret;

        public OAuth2ClientEx(Uri address, string clientId, string clientSecret)
        {
            this.address = address.AbsoluteUri;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        /// <summary>Password grant; throws when the endpoint refuses or cannot be reached.</summary>
        public Client.TokenResponse RequestAccessTokenUserName(string userName, string password, string scope)
        {
            return Send(() => Http.RequestPasswordTokenAsync(new PasswordTokenRequest
            {
                Address = address, ClientId = clientId, ClientSecret = clientSecret,
                UserName = userName, Password = password, Scope = scope
            }));
        }

        /// <summary>Refresh-token grant; throws when the endpoint refuses or cannot be reached.</summary>
        public Client.TokenResponse RequestRefreshToken(string refreshToken)
        {
            return Send(() => Http.RequestRefreshTokenAsync(new RefreshTokenRequest
            {
                Address = address, ClientId = clientId, ClientSecret = clientSecret, RefreshToken = refreshToken
            }));
        }

        // Run off the caller's synchronization context, so a call from a form's thread cannot deadlock.
        private static Client.TokenResponse Send(Func<Task<global::IdentityModel.Client.TokenResponse>> request)
        {
            var response = Task.Run(request).GetAwaiter().GetResult();
            if (response.Exception != null) throw response.Exception;
            if (response.IsError) throw new InvalidOperationException(response.Error);
            return new Client.TokenResponse(response.AccessToken, response.RefreshToken);
        }
    }
}

namespace Thinktecture.IdentityModel.Client
{
    public class TokenResponse
    {
        public TokenResponse(string accessToken, string refreshToken)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
        }

        public string AccessToken { get; }
        public string RefreshToken { get; }
    }
}

namespace System.Net.Http
{
    public static class BearerTokenExtensions
    {
        public static void SetBearerToken(this HttpClient client, string token)
        {
            global::IdentityModel.Client.AuthorizationHeaderExtensions.SetBearerToken(client, token);
        }
    }
}
