/*
 * Acknowledgement reply with no extra fields, sent through the inherited Send.
 */
namespace ZalleZo.LocalApp.Models.ServerToClient
{
    public class CanaryResponseEvent : AcknowledgeEventData
    {
    }
}
