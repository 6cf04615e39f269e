// Stand-in for the DesktopNotifications packages, which no registry here serves. The OS
// notification centre is a host that is not rebuilt here: a notification's title is written to
// standard output instead.
namespace DesktopNotifications
{
    public class Notification
    {
        public string? Title { get; set; }
    }

    public interface INotificationManager
    {
        Task ShowNotification(Notification notification);
    }
}

namespace DesktopNotifications.Windows
{
    public class WindowsNotificationManager : INotificationManager
    {
        public Task ShowNotification(Notification notification)
        {
            Console.WriteLine(notification.Title);
            return Task.CompletedTask;
        }
    }
}
