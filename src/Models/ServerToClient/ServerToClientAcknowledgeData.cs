/*
 * Shared base for server replies, which are marked acknowledged on construction.
 */
namespace ZalleZo.LocalApp.Models.ServerToClient
{
    public class ServerToClientAcknowledgeData : AcknowledgeEventData
    {
    }
}
