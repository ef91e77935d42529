using System;
using System.Net;
using System.Security;
using System.Xml;
using Brabefen.Utilities;

namespace Brabefen.Permissions
{
    /// <summary>Login for a connection: the process's default credentials, or a user name and password.</summary>
    public class Credentials
    {
        public Credentials()
        {
            IsDefault = true;
            Password = new SecureString();
        }

        public Credentials(string userName, SecureString password, bool savePassword)
        {
            UserName = userName;
            Password = password ?? new SecureString();
            SavePassword = savePassword;
        }

        /// <summary>Reads UserName (none: default credentials) and a Password, saved encrypted for the current user or given in plain text.</summary>
        public Credentials(XmlNode xmlNode) : this()
        {
            XmlAttribute user = xmlNode.Attributes["UserName"];
            XmlAttribute password = xmlNode.Attributes["Password"];
            if (user != null && user.Value.Length > 0)
            {
                IsDefault = false;
                UserName = user.Value;
                if (password != null && password.Value.Length > 0)
                {
                    try
                    {
                        Password = Cryptography.DecryptText(password.Value, Cryptography.ProtectionScope.CurrentUser, null);
                        SavePassword = true;
                    }
                    catch (Exception e) when (e is FormatException || e is System.Security.Cryptography.CryptographicException)
                    {
                        // A password that was not to be saved is kept in plain text for this session only.
                        Password = password.Value.ToSecureString();
                    }
                }
            }
        }

        /// <summary>Writes UserName, and the Password encrypted for the current user when it is to be saved.</summary>
        public void ToXML(XmlTextWriter xmlWriter)
        {
            if (IsDefault)
                return;
            xmlWriter.WriteAttributeString("UserName", UserName);
            if (SavePassword && !Password.IsNullOrEmpty())
                xmlWriter.WriteAttributeString("Password", Cryptography.EncryptText(Password, Cryptography.ProtectionScope.CurrentUser, null));
        }

        public bool IsDefault { get; set; }
        public string UserName { get; set; }
        public SecureString Password { get; set; }
        public bool SavePassword { get; set; }

        public ICredentials NetworkCredentials
        {
            get { return IsDefault ? CredentialCache.DefaultCredentials : new NetworkCredential(UserName, Password); }
        }

        public Credentials Clone()
        {
            return (Credentials)MemberwiseClone();
        }
    }
}
