/*
 * Acknowledgement reply carrying the opened file's description as a GSFile.
 */
using ZalleZo.LocalApp.Models;

namespace ZalleZo.LocalApp.Models.ServerToClient
{
    public class FileOpenAcknowledgeData : ServerToClientAcknowledgeData
    {
        public GSFile Data { get; set; }
    }
}
