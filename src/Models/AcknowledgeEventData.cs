/*
 * Base for reply events that are marked acknowledged when built; Send writes the whole object to a
 * pipe, and subclasses may override Send.
 */
using ZalleZo.LocalApp.Utils;
using System.IO.Pipelines;
using System.Threading.Tasks;

namespace ZalleZo.LocalApp.Models
{
    public abstract class AcknowledgeEventData : ThreadEventData
    {
        public AcknowledgeEventData()
        {
            Acknowledged = true;
        }

        public virtual async Task Send(PipeWriter writeTo)
        {
            await writeTo.WriteObjectAsync(this);
        }

    }
}
