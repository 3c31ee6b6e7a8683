namespace SolviTra.Avalonia.Common.Notification.Services;

/// <summary>
/// The app's notification service; registered, not yet used by any page.
/// </summary>
public interface INotificationService
{
}
