/*
 * Client message about a folder path with an event type; the payload is set publicly but read only
 * through virtual GetData, which subclasses override.
 */
namespace ZalleZo.LocalApp.Models.ClientToServer
{
    public class FolderMessageData : ClientToServerData
    {
        public FolderMessageDataData Data { private get; set; }

        public virtual FolderMessageDataData GetData()
        {
            return Data;
        }

        public class FolderMessageDataData 
        {
            public FolderEventType EventType { get; set; }
            public string FolderPath { get; set; }
        }
    }
}
