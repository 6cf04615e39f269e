using System.Text.Json.Serialization;

namespace ZalleZo.LocalApp.Models
{
    /// <summary>
    /// Enum for the different types of server-to-client messages.
    /// </summary>
    public enum ServerToClientType
    {
        /// <summary>
        /// The only member has value zero, so an unset type reads as ApiCredentials.
        /// </summary>
        ApiCredentials
    }
}
