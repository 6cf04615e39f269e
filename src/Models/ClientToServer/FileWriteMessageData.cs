/*
 * File message whose payload adds the text contents to write, exposed through the overriding
 * GetData so base-type callers receive it.
 */
namespace ZalleZo.LocalApp.Models.ClientToServer
{
    public class FileWriteMessageData : FileMessageData
    {
        public new FileWriteMessageDataData Data { private get; set; }

        public override FileWriteMessageDataData GetData()
        {
            return Data;
        }

        public class FileWriteMessageDataData : FileMessageData.FileMessageDataData
        {
            public string Contents { get; set; }
        }
    }
}
