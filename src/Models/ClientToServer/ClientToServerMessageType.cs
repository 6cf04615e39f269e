using System.Text.Json.Serialization;

namespace ZalleZo.LocalApp.Models.ClientToServer
{
    /// <summary>
    /// Enum for client to server message types
    /// </summary>
    public enum ClientToServerMessageType
    {
        /// <summary>
        /// Members take implicit values from zero in declaration order, so add new types at the end
        /// to keep existing numeric values unchanged.
        /// </summary>
        Canary,
        File,
        Folder,
        Database,
        ApiRequestAcknowledgement
    }
}
