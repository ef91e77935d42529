/*
 * Escapes regex metacharacters in a string by prefixing each with a backslash.
 */
using System.Collections.Generic;

namespace Brabefen.Cloud.Redaction.Commands
{
    public static class ExtensionMethods
    {
        public static string EscapeMetaCharacters(this string value)
        {
            var metaCharacters = new List<string>{ "\\", "^", "$", "{", "}", "[", "]", "(", ")", ".", "*", "+", "?", "|", "<", ">", "-", "&" };

            string escapedString = value;

            for (int count = 0; count < metaCharacters.Count; count++)
            {
                // Backslash is first in the list, so the backslashes added for later characters
                // are not escaped again; e.g. a.b becomes a\.b.
                if (value.Contains(metaCharacters[count]))
                    escapedString = escapedString.Replace(metaCharacters[count], "\\" + metaCharacters[count]);
            }

            return escapedString;
        }
    }
}
