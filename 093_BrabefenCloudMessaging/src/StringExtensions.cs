/*
 * Builds lower-case bus identifiers and checks names against storage-container naming rules. BusId
 * joins layer, name and environment with dashes. SafeForServiceBus lower-cases a name and runs
 * three checks in turn (length, allowed characters, then dash placement), throwing an
 * ArgumentException with the matching message constant at the first that fails.
 */
using System;
using System.Text.RegularExpressions;

namespace Brabefen.Cloud.Messaging
{
    /// <summary>
    /// Utility methods for string manipulation.
    /// </summary>
    public static class StringExtensions
    {
        #region Fields

        /// <summary>
        /// Thrown when the lower-cased name is shorter than 3 or longer than 63 characters.
        /// </summary>
        private const string ERR_LOG_MSG_NAME = "Container names must be from 3 through 63 characters long. Please refer to the \"Naming Containers, Blobs, and Metadata\" section in the MSDN library for more information.";

        /// <summary>
        /// Thrown when containerNameRegex rejects the name, e.g. one starting with a dash such as
        /// "-ab".
        /// </summary>
        private const string ERR_LOG_MSG_RANGE = "Container names must start with a letter or number, and can contain only letters, numbers, and the dash (-) character.";

        /// <summary>
        /// Thrown when containerNameDashRegex rejects the name, e.g. "ab-" with a trailing dash or
        /// "a--b" with a doubled one.
        /// </summary>
        private const string ERR_LOG_MSG_DASH = "Every dash (-) character must be immediately preceded and followed by a letter or number.";

        /// <summary/>
        private static readonly Regex containerNameRegex = new Regex(@"^[a-z,0-9][a-z,0-9,-]*$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

        /// <summary/>
        private static readonly Regex containerNameDashRegex = new Regex(@"^(?!.*--)([a-z]|\d){1}([a-z]|-|\d){1,61}([a-z]|\d){1}$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

        /// <summary/>
        private static readonly Regex containerNameCleanupRegex = new Regex(@"[^a-z,0-9,-]",
               RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        #endregion

        #region Methods

        /// <summary>
        /// Creates a unique identifier for this bus using it's name, layer, and environment.
        /// </summary>
		public static string BusId(this string busName, BusLayer layer, string environment)
        {
            // Each part is lower-cased and a null name or environment becomes an empty segment;
            // e.g. name "Orders" and environment "Prod" give "<layer>-orders-prod", with the
            // layer's enum name in front.
            return String.Format("{0}-{1}-{2}", layer.ToString().ToLower(), busName?.ToLower(), environment?.ToLower());
        }

        /// <summary>
        /// Lower cases the input and throws an exception if it doesn't match the regex constraint
        /// for Azure Blob containers.
        /// </summary>
		public static string SafeForServiceBus(this string input)
        {
            var output = input;

            // Null or empty input skips every check.
            if (!String.IsNullOrEmpty(input))
            {
                //Kind of mimic the microsoft storage conventions here:
                //http://msdn.microsoft.com/en-us/library/dd179405.aspx
                var lower = input.ToLowerInvariant();
                if (lower.Length < 3 || lower.Length > 63)
                {
                    throw new ArgumentException(ERR_LOG_MSG_NAME, "containerName");
                }

                if (!containerNameRegex.IsMatch(lower))
                {
                    throw new ArgumentException(ERR_LOG_MSG_RANGE, "containerName");
                }

                // This check also requires a letter or digit at both ends, so "ab-" passes the
                // previous check but fails here.
                if (!containerNameDashRegex.IsMatch(lower))
                {
                    throw new ArgumentException(ERR_LOG_MSG_DASH, "containerName");
                }

                // E.g. "My-Bus" is checked as "my-bus" and returned in that form.
                output = lower;
            }

            if (!String.IsNullOrEmpty(input))
            {
                output = input.ToLowerInvariant();
            }

            // Lower-case for non-empty input; null or empty input comes back unchanged.
            return output;
        }
        #endregion
    }
}
