namespace SolviTra.Core.Authorization
{
    /// <summary>
    /// The role an account holds, stored with the account.
    /// </summary>
    public class Role
    {
    }
}
