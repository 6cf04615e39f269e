/*
 * Fields shared by the message types: an acknowledged flag, a guid, and an error holding a
 * message.
 */
namespace ZalleZo.LocalApp.Models
{
    public abstract class ThreadEventData
    {
        public bool Acknowledged { get; set; }
        public string Guid { get; set; }
        public ThreadError Error { get; set; }
    }

    public class ThreadError
    {
        public string Message { get; set; }
    }
}
