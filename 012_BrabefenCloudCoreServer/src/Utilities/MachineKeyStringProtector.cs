using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;
using System.Web;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Purpose-specific utility wrapper as an alternative implementation for the DataProtectionProvider.
    /// </summary>
    public class MachineKeyStringProtector
    {
        private const string Purpose = "Elevation Token"; //N.b. This magic string/salt value can be any random value you like, but it must match on both sides for decryption to work!

        /// <summary>
        /// Message encryption that is, in nature, lightweight compared to the current message sizes and overhead of using our Azure Storage for data transfer.
        /// This is also subject to change if our tentacles ever reach to other platforms. 
        /// </summary>
        /// <param name="unprotectedText">Message to be encrypted.</param>
        /// <returns>String containing the encoded message.</returns>
        public static string Protect(string unprotectedText )
        {
            return Convert.ToBase64String(MachineKey.Protect(Encoding.UTF8.GetBytes(unprotectedText), Purpose ));
        }

        /// <summary>
        /// Message decryption that is, in nature, lightweight compared to the current message sizes and overhead of using our Azure Storage for data transfer.
        /// This is also subject to change if our tentacles ever reach to other platforms. 
        /// </summary>
        /// <param name="protectedText">Message to be decrypted.</param>
        /// <returns>String containing the decrypted message.</returns>
        public static string Unprotect(string protectedText)
        {
            var unProtectedBytes = MachineKey.Unprotect(Convert.FromBase64String(protectedText), Purpose);

            return Encoding.UTF8.GetString(unProtectedBytes);
        }

        /// <summary>
        /// Gets a protected token holding the given function name and the current UTC time.
        /// </summary>
        /// <param name="forFunction">Function to get a token for. Must match issue function for token validation to  stasisify.</param>
        /// <returns>Base64 global token string.</returns>
        public static string GetElevationToken( string forFunction )
        {
            return Protect( String.Format( "{0}@{1}", forFunction, DateTime.UtcNow.ToString( "o" ) ) );
        }
    }
}
