namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// A dependency of the user service that none of its members calls.
/// </summary>
public class NotificationService
{
}
