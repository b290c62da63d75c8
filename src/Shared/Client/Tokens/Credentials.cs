/*
 * Username/password pair plus the form key names for each; ToString shows only the username.
 */
namespace Shared.Client.Tokens
{
    public class Credentials
    {
        public static readonly string UsernameKey = "username";
        public static readonly string PasswordKey = "password";

        /// <summary>
        /// Leaves both values null, so IsNullOrEmpty reports true for such an instance.
        /// </summary>
        public Credentials()
        {
        }

        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }
        public string Password { get; }

        public override string ToString()
        {
            return "[Username '" + Username + "']";
        }

        /// <summary>
        /// True for a null instance, an empty username or an empty password; the ?. short-circuits,
        /// so Password is never read from a null instance.
        /// </summary>
        public static bool IsNullOrEmpty(Credentials credentials)
        {
            return string.IsNullOrEmpty(credentials?.Username) || string.IsNullOrEmpty(credentials.Password);
        }
    }
}
