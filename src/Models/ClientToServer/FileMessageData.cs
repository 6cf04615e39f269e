/*
 * Client message about one file, identified by path and file guid, with an event type; Data is
 * read only through virtual GetData, which subclasses override.
 */
namespace ZalleZo.LocalApp.Models.ClientToServer
{
    public class FileMessageData : ClientToServerData
    {
        public FileMessageDataData Data { private get; set; }

        public virtual FileMessageDataData GetData()
        {
            return Data;
        }

        public class FileMessageDataData 
        {
            public FileEventType EventType { get; set; }
            public string FilePath { get; set; }
            public string FileGuid { get; set; }
        }

    }
}
