/*
 * Acknowledgement reply carrying file contents as a nullable string; Send is overridden to write
 * through WriteObjectAsyncFast instead of the base writer.
 */
using ZalleZo.LocalApp.Utils;
using System;
using System.IO.Pipelines;
using System.Threading.Tasks;

namespace ZalleZo.LocalApp.Models.ServerToClient
{
    public class FileReadAcknowledgeData : ServerToClientAcknowledgeData
    {
        public string? Data { get; set; }

        public override async Task Send(PipeWriter writeTo)
        {
            await writeTo.WriteObjectAsyncFast(this);
        }
    }
}
