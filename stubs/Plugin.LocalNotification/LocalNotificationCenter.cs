// Stand-in for Plugin.LocalNotification: each notification goes to the device stand-in's screen.
using DeviceStandIn;

namespace Plugin.LocalNotification;

public class NotificationRequest
{
    public int NotificationId { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
}

public interface INotificationService
{
    Task<bool> Show(NotificationRequest request);
    Task<bool> AreNotificationsEnabled();
    Task<bool> RequestNotificationPermission();
}

public static class LocalNotificationCenter
{
    public static INotificationService Current { get; } = new DeviceNotifications();

    class DeviceNotifications : INotificationService
    {
        public Task<bool> Show(NotificationRequest request)
        {
            Screen.Show("notification", $"{request.Title} | {request.Description}");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Both report true without asking the system, so notifications are never denied here.
        /// </summary>
        public Task<bool> AreNotificationsEnabled() => Task.FromResult(true);

        public Task<bool> RequestNotificationPermission() => Task.FromResult(true);
    }
}
