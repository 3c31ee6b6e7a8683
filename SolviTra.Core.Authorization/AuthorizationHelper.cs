namespace SolviTra.Core.Authorization
{
    /// <summary>
    /// Holds the single authorization service of the process, like LocalizationHelper.
    /// </summary>
    public static class AuthorizationHelper
    {
        public static IAuthorizationService CurrentAuthorizationService { get; private set; }

        public static void Initialize(IAuthorizationService authorizationService)
        {
            CurrentAuthorizationService = authorizationService;
        }
    }
}
