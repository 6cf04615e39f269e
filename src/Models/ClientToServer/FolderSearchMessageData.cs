/*
 * Folder message whose payload adds a search string and whether subfolders are included; its new
 * Data property shadows the base one, and the overriding GetData returns it to base-type callers.
 */
namespace ZalleZo.LocalApp.Models.ClientToServer
{
    public class FolderSearchMessageData : FolderMessageData
    {
        public new FolderSearchMessageDataData Data { private get; set; }

        public override FolderSearchMessageDataData GetData()
        {
            return Data;
        }

        public class FolderSearchMessageDataData : FolderMessageData.FolderMessageDataData
        {
            public string Search { get; set; }
            public bool IncludeSubFolders { get; set; }
        }
    }
}
