/*
 * File message whose payload adds the destination path for a copy; GetData is overridden so
 * base-type callers get this payload.
 */
namespace ZalleZo.LocalApp.Models.ClientToServer
{
    public class FileCopyMessageData : FileMessageData
    {
        public new FileCopyMessageDataData Data { private get; set; }

        public override FileCopyMessageDataData GetData()
        {
            return Data;
        }

        public class FileCopyMessageDataData : FileMessageData.FileMessageDataData
        {
            public string CopyToFilePath { get; set; }
        }
    }
}
