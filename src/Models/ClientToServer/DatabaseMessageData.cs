/*
 * Client message carrying a database event type and DSN; Data can only be read privately, so
 * callers go through virtual GetData, which subclasses override.
 */
namespace ZalleZo.LocalApp.Models.ClientToServer
{
    public class DatabaseMessageData : ClientToServerData
    {
        public DatabaseMessageDataData Data { private get; set; }

        public virtual DatabaseMessageDataData GetData()
        {
            return Data;
        }

        public class DatabaseMessageDataData 
        {
            public DatabaseEventType EventType { get; set; }
            public string DSN { get; set; }
        }
    }
}
