namespace ZalleZo.LocalApp.Models.ClientToServer
{
    /// <summary>
    /// Enum for database event types.
    /// </summary>
    public enum DatabaseEventType
    {
        /// <summary>
        /// Values follow declaration order from zero; append new events rather than inserting them.
        /// </summary>
        Connect,
        Execute,
    }
}
