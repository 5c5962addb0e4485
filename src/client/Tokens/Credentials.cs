using System.Text;
using System.Text.Json.Serialization;
using Shared.Cryptography;

namespace Shared.Client.Tokens
{
    public class Credentials
    {
        public Credentials(string username, SecureBytes password)
        {
            Username = username;
            SecurePassword = password;
        }

        [JsonConstructor]
        public Credentials(string username, string password)
            : this(username, new SecureBytes(Encoding.UTF8.GetBytes(password ?? string.Empty)))
        {
        }

        public string Username { get; }

        [JsonIgnore]
        public SecureBytes SecurePassword { get; }

        public string Password => Encoding.UTF8.GetString(SecurePassword.AsSpan());

        public bool IsNullOrEmpty()
        {
            return string.IsNullOrEmpty(Username) || SecurePassword == null || SecurePassword.Length == 0;
        }
    }
}
