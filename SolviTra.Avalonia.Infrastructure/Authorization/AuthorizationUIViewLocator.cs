namespace SolviTra.Avalonia.Authorization;

/// <summary>
/// Adds the account views to a view model to view map; there are none yet.
/// </summary>
public static class AuthorizationUIViewLocator
{
    public static void Register(Dictionary<Type, Type> viewModelViewMap)
    {
    }
}
