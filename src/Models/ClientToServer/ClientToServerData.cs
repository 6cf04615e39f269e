/*
 * Base for client messages; MessageType records which kind was sent.
 */
namespace ZalleZo.LocalApp.Models.ClientToServer
{
    public class ClientToServerData : ThreadEventData
    {
        public ClientToServerMessageType MessageType { get; set; }
    }
}
