using Autofac;

namespace SolviTra.Avalonia.Common.Notification;

/// <summary>
/// Registration module for notification view models; the app shows none yet, so it registers nothing.
/// </summary>
public class NotificationUIModule : Module
{
}
