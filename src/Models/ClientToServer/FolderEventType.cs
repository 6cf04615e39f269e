namespace ZalleZo.LocalApp.Models.ClientToServer
{
    /// <summary>
    /// Enum for folder event types.
    /// </summary>
    public enum FolderEventType
    {
        /// <summary>
        /// Values follow declaration order from zero; append new events rather than reordering.
        /// </summary>
        Create,
        Delete,
        Search
    }
}
