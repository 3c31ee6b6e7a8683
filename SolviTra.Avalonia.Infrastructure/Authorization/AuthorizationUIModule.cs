using Autofac;

namespace SolviTra.Avalonia.Authorization;

/// <summary>
/// Registration module for account view models; the app shows none yet, so it registers nothing.
/// </summary>
public class AuthorizationUIModule : Module
{
}
