/*
 * Holds a username and password pair, built either from two non-empty strings or from a
 * NetworkCredential. Both values are set once in a constructor and exposed read-only.
 */
namespace Melretro.Dorvetro.Shared
{
    using System;
    using System.Net;

    [Serializable]
    public class AuthToken
    {
        public AuthToken(string username, string password)
        {
            if(String.IsNullOrEmpty(username))
                throw new ArgumentNullException("username");
            if (String.IsNullOrEmpty(password))
                throw new ArgumentNullException("password");

            this.username = username;
            this.password = password;
        }

        public AuthToken(NetworkCredential credential)
        {
            if(credential == null)
                throw new ArgumentNullException("credential");

            username = String.IsNullOrEmpty(credential.Domain)
                ? credential.UserName
                : String.Format("{0}\\{1}", credential.Domain, credential.UserName);
            password = credential.Password;
        }

        public string Username { get { return username; } }
        public string Password { get { return password; } }


        private readonly string username;
        private readonly string password;
    }
}
