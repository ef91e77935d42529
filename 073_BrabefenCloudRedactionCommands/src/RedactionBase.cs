using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Redaction.Contracts;
using Brabefen.Cloud.Redaction.Contracts.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Brabefen.Cloud.Redaction.Commands
{
    public abstract class RedactionBase : IRedaction
    {
        public RedactionCommandOptions RedactionOptions { get; set; }

        protected string RegexPattern { get; private set; }

        protected Regex Regex { get; private set; }

        public uint FileSizeThreshold { get; set; }

        public uint WishlistThreshold { get; set; }

        protected readonly ITraceEventProvider Logger;

        protected RedactionBase(RedactionCommandOptions pRedactionOptions, ITraceEventProvider logger)
        {
            Guard.ArgumentNotNull(pRedactionOptions, nameof(pRedactionOptions));

            RedactionOptions = pRedactionOptions;
            RedactionOptions.RegexTimeout = new TimeSpan(0, 0, 0, 0, 1000);
            RegexPattern = GetWishListRegex(RedactionOptions.WishlistToRedact);
            Regex = new Regex(RegexPattern, RegexOptions.None, RedactionOptions.RegexTimeout);
            Logger = logger;
        }

        private string GetWishListRegex(IList<string> wishList)
        {
            Guard.ArgumentNotNull(wishList, nameof(wishList));
            
            StringBuilder stringBuilder = new StringBuilder();

            foreach (var content in wishList)
            {
                if (string.IsNullOrWhiteSpace(content)) continue;

                if (stringBuilder.Length > 0)
                    stringBuilder.Append("|");

                string escapedContent = content.EscapeMetaCharacters();//escaping meta characters also escaping "\"
                stringBuilder.Append(char.IsLetterOrDigit(content[0]) && char.IsLetterOrDigit(content[content.Length - 1])
                    ? $@"\b{escapedContent}\b"
                    : escapedContent);                
            }

            if (stringBuilder.Length == 0)
                return "(?!)";// nothing to redact - pattern that never matches

            return $"(?i)({stringBuilder.ToString()})";// Adding (?i) to do ignoreCase in regex
        }


        /// <summary>
        /// Abstract method for the redaction code
        /// </summary>
        /// <param name="inStream">original file stream</param>
        /// <param name="outStream">updated file stream</param>
        public abstract void Redaction(Stream inStream, Stream outStream);

        /// <summary>
        /// Redacts the given text block using the given regex. This should be used to wrap all regex invocations to ensure
        /// proper exception handling of the possible RegexMatchTimeoutExceptions
        /// </summary>
        /// <param name="content">the text block to replace any content</param>
        /// <param name="regex">the regex expression to find the match</param>
        /// <param name="replacement">the replacement value</param>
        protected string RedactContent<T>(string content, Regex regex, string replacement) where T : class
        {
            try
            {
                if (string.IsNullOrWhiteSpace(content))
                    return content;

                return regex.Replace(content, replacement);
            }
            catch(RegexMatchTimeoutException exception)
            {
                var timeoutException = new RegexMatchTimeoutException($"{typeof(T).Name} Redact Content - Regex Timeout for '{regex}' for content of length {content.Length}", exception);

                this.Logger?.TraceError(timeoutException);
                throw timeoutException; // an unredacted block must never be written to the output
            }
            catch(Exception exception)
            {
                this.Logger?.TraceError(exception);
                return content; // return the original block - process other blocks even if this fails
            }
        }
    }
    

}
