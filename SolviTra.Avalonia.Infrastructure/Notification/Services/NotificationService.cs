namespace SolviTra.Avalonia.Common.Notification.Services;

/// <summary>
/// This class adds no members of its own to INotificationService.
/// </summary>
public class NotificationService : INotificationService
{
}
