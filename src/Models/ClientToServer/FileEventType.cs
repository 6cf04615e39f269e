namespace ZalleZo.LocalApp.Models.ClientToServer
{
    /// <summary>
    /// Enum for file event types.
    /// </summary>
    public enum FileEventType
    {
        /// <summary>
        /// Values follow declaration order from zero, so reordering changes the number each event
        /// maps to; add new events at the end.
        /// </summary>
        Open,
        Copy,
        Delete,
        Write,
        ReadLine,
        ReadToEnd,
        ReadBinary,
        Close,
        Move,
        WriteBinary,
        Reset,
        IsOpen
    }

    /// <summary>
    /// Enum for how the file is opened
    /// </summary>
    public enum FileOpenType
    {
        /// <summary>
        /// Implicit values start at zero, so Read is the default for an unset field.
        /// </summary>
        Read,
        Write,
        Append
    }
}
