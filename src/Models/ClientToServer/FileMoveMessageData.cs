/*
 * File message whose payload adds the destination path for a move; GetData is overridden so
 * base-type callers get this payload.
 */
namespace ZalleZo.LocalApp.Models.ClientToServer
{
    public class FileMoveMessageData : FileMessageData
    {
        public new FileMoveMessageDataData Data { private get; set; }

        public override FileMoveMessageDataData GetData()
        {
            return Data;
        }

        public class FileMoveMessageDataData : FileMessageData.FileMessageDataData
        {
            public string MoveToFilePath { get; set; }
        }
    }
}
