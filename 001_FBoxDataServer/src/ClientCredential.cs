/*
 * Carries only a client id; DefaultCredentialProvider builds one per GetClientCredential call.
 */
namespace FBoxDataServer
{
    /// <summary>仅包含client_id的凭据类</summary>
    public class ClientCredential : FBoxDataServer.IClientCredential
    {
        public ClientCredential()
        {

        }

        public string ClientId { get; set; }
    }
}
