/*
 * Base for server-to-client messages: each gets a fresh guid of 32 hex digits without hyphens when
 * built, and Send writes the whole object to the pipe.
 */
using ZalleZo.LocalApp.Utils;
using System;
using System.IO.Pipelines;
using System.Threading.Tasks;

namespace ZalleZo.LocalApp.Models
{
    public abstract class ServerToClientEventData : ThreadEventData
    {
        public ServerToClientType MessageType { get; set; }
        public ServerToClientEventData()
        {
            Guid = System.Guid.NewGuid().ToString("N");
        }

        public async Task Send(PipeWriter writeTo)
        {
            await writeTo.WriteObjectAsync(this);
        }
    }
}
