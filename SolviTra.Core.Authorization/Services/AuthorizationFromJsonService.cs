/*
 * Accounts live in a dictionary keyed by ID. The constructor fills it from the file if one exists,
 * and a read failure is logged and leaves it empty. Add stores a fresh salt and hash, Save writes
 * the whole dictionary back, and Login hashes the given password with the stored salt and
 * compares.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Logging;

namespace SolviTra.Core.Authorization.Services
{
    /// <summary>
    /// Accounts kept in a JSON file in PathConfig.AuthorizationPath, read when the service is
    /// created. Passwords are stored as salted PBKDF2 hashes.
    /// </summary>
    public class AuthorizationFromJsonService : IAuthorizationService
    {
        public const string FileName = "Authorization.json";

        public class Account
        {
            public string Salt { get; set; }
            public string PasswordHash { get; set; }
            public Role Role { get; set; }
        }

        /// <summary>
        /// Starts empty, so a missing or unreadable file leaves no accounts.
        /// </summary>
        private Dictionary<string, Account> Accounts { get; } = new Dictionary<string, Account>();

        public string FilePath { get; }

        /// <summary>
        /// The ID logged in last, or null before a successful login.
        /// </summary>
        public string? LoginID { get; private set; }

        public AuthorizationFromJsonService(PathConfig pathConfig)
        {
            FilePath = Path.Combine(pathConfig.AuthorizationPath, FileName);
            try
            {
                if (File.Exists(FilePath))
                    Accounts = JsonConvert.DeserializeObject<Dictionary<string, Account>>(File.ReadAllText(FilePath)) ?? Accounts;
            }
            catch (Exception e)
            {
                LogHelper.Error($"{nameof(AuthorizationFromJsonService)}: 계정 파일({FilePath}) 읽기 실패", e);
            }
        }

        public bool Contains(string id) => Accounts.ContainsKey(id);

        public void Add(string id, string password, Role role)
        {
            // A new 16-byte salt on each Add, so the same password gives a different hash every
            // time.
            var salt = RandomNumberGenerator.GetBytes(16);
            Accounts[id] = new Account { Salt = Convert.ToBase64String(salt), PasswordHash = Hash(password, salt), Role = role };
        }

        public bool Save()
        {
            try
            {
                // The full path makes sure a relative FilePath has a folder to create; an existing
                // folder is left as is.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Accounts, Formatting.Indented));
                return true;
            }
            catch (Exception e)
            {
                LogHelper.Error($"{nameof(AuthorizationFromJsonService)}: 계정 파일({FilePath}) 저장 실패", e);
                return false;
            }
        }

        public bool Login(string id, string password)
        {
            // An unknown ID or a wrong password returns false and leaves LoginID unchanged.
            if (!Accounts.TryGetValue(id, out var account)
                || Hash(password, Convert.FromBase64String(account.Salt)) != account.PasswordHash)
                return false;

            LoginID = id;
            return true;
        }

        private static string Hash(string password, byte[] salt)
            => Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));
    }
}
