// Stand-in for BoneLib's in-game popups, not the real library: a notification is printed to standard
// output instead of shown in the headset.
using System;

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information,
        Warning,
        Error,
    }

    public class Notification
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public bool ShowTitleOnPopup { get; set; }

        public float PopupLength { get; set; }

        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        // Prints "[Notification] Title: Message"; a warning or error says so after the tag, and the
        // title is left out when the popup would not show it.
        public static void Send(Notification notification)
        {
            if (notification == null) return;
            string tag = notification.Type is NotificationType.Warning or NotificationType.Error
                ? $"[Notification {notification.Type}]" : "[Notification]";
            string text = notification.ShowTitleOnPopup && !string.IsNullOrEmpty(notification.Title)
                ? $"{notification.Title}: {notification.Message}" : notification.Message;
            Console.WriteLine($"{tag} {text}");
        }
    }
}
