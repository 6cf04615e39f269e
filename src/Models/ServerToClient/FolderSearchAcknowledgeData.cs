/*
 * Acknowledgement reply listing folder search results as an array of strings.
 */
namespace ZalleZo.LocalApp.Models.ServerToClient
{
    public class FolderSearchAcknowledgeData : ServerToClientAcknowledgeData
    {
        public string[] Data { get; set; }
    }
}
