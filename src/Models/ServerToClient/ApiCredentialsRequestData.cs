/*
 * Server-to-client request whose message type is fixed to ApiCredentials when it is constructed.
 */
namespace ZalleZo.LocalApp.Models.ServerToClient
{
    public class ApiCredentialsRequestData : ServerToClientEventData
    {
        public ApiCredentialsRequestData() 
        { 
            MessageType = ServerToClientType.ApiCredentials;
        }
    }
}
