/*
 * Lists the delivery channels a notification can name; only Email exists.
 */
namespace Brabefen.Cloud.Notification
{
    public enum NotificationChannelNames
    {
        Email
    }
}
