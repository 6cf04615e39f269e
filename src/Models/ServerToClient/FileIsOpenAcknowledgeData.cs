/*
 * Acknowledgement reply whose Data flag reports whether a file is open.
 */
namespace ZalleZo.LocalApp.Models.ServerToClient
{
    public class FileIsOpenAcknowledgeData : ServerToClientAcknowledgeData
    {
        public bool Data { get; set; }
    }
}
