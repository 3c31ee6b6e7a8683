namespace SolviTra.Avalonia.Common.Notification;

/// <summary>
/// Adds the notification views to a view model to view map; there are none yet.
/// </summary>
public static class NotificationUIViewLocator
{
    public static void Register(Dictionary<Type, Type> viewModelViewMap)
    {
    }
}
