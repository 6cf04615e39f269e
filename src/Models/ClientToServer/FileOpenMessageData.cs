/*
 * File message whose payload adds how the file is to be opened, as a FileOpenType; the overriding
 * GetData returns this payload even to base-type callers.
 */
namespace ZalleZo.LocalApp.Models.ClientToServer
{
    public class FileOpenMessageData : FileMessageData
    {
        public new FileOpenMessageDataData Data { private get; set; }

        public override FileOpenMessageDataData GetData()
        {
            return Data;
        }

        public class FileOpenMessageDataData : FileMessageData.FileMessageDataData
        {
            public FileOpenType FileOpenType { get; set; }
        }
    }
}
