namespace SolviTra.Core.Authorization
{
    /// <summary>
    /// Keeps the user accounts (ID, password, role) and the one that is logged in.
    /// </summary>
    public interface IAuthorizationService
    {
        /// <summary>
        /// The developer account that App registers when it is missing and logs in with at every start.
        /// </summary>
        const string DeveloperID = "developer";
        const string DeveloperPassword = "developer";

        bool Contains(string id);

        /// <summary>
        /// Adds the account, or replaces the password and role of an existing one. Nothing is
        /// written until Save.
        /// </summary>
        void Add(string id, string password, Role role);

        bool Save();

        /// <summary>
        /// Logs in when the ID exists and the password matches; otherwise the current login stays.
        /// </summary>
        bool Login(string id, string password);
    }
}
