/*
 * Contracts for supplying client and user credentials, storing and reading a refresh token, and
 * recording whether login uses a user credential or a refresh token.
 */
namespace FBoxDataServer
{
	public interface IClientCredential
	{
		string ClientId { get; set; }
	}

	public interface ICredentialProvider
	{
		string GetRefreshToken();

		void SetRefreshToken(string refreshtoken);

		IClientCredential GetClientCredential();

		IUserCredential GetUserCredential();

		void SetLoginType(LoginType loginType);

		LoginType GetLoginType();
	}

	public interface IUserCredential
	{
		string UserName { get; set; }

		string Password { get; set; }
	}

	public enum LoginType
	{
		UserLogin,
		RefreshTokenLogin
	}
}
