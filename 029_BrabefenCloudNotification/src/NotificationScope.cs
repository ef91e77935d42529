namespace Brabefen.Cloud.Notification
{
    /// <summary>
    /// To Decide whether notification should go to a single user, all tenant users or all admin users of tenant,etc.
    /// </summary>
    public enum NotificationScope
    {
        User,
        Role,
        Tenant
    }
}
