using System;
using System.Text.RegularExpressions;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    /// <summary>
    /// Provide service to match the regex match candidate
    /// </summary>
    public class RegexService
    {
        #region Private Member

        private readonly int _regexTimeout;

        #endregion Private Member

        #region Constructor

        public RegexService()
        {
            _regexTimeout = string.IsNullOrEmpty(SettingHelper.GetSettingValue("RegexTimeout")) ? 1000 : SettingHelper.GetSettingValue("RegexTimeout").ConvertToInt32();
        }

        #endregion Constructor

        #region Matching Regex

        /// <summary>
        /// Identify the Match based on regex and return collection of matched result.
        /// </summary>
        /// <returns>MatchCollection</returns>
        public MatchCollection GetMatchCollection(string content, string regex, int? contentFileId)
        {
            try
            {
                TimeSpan timeSpan = new TimeSpan(0, 0, 0, 0, _regexTimeout);
                Regex getRegex = RegexCache.Instance.GetOrAdd(regex, timeSpan);

                if (getRegex.IsMatch(content))
                {
                    //The number of matches for this regular expression.
                    MatchCollection matchCollection = getRegex.Matches(content);

                    if (matchCollection.Count >= 0)
                        return matchCollection;
                }
            }
            catch (Exception ex)
            {
                Exception error = ex;
                if (ex is RegexMatchTimeoutException)
                    error = new RegexMatchTimeoutException(string.Format("Regex Timeout for '{0}' for content '{1}' for file ID '{2}'", regex, content, contentFileId), ex);

                // Capture error to log
                Logger.Instance.Error(error);
            }

            return null;
        }

        /// <summary>
        /// Replace a value based on regex pattern.
        /// </summary>
        /// <param name="content">Input string where replacement is to be performed</param>
        /// <param name="regex">Regex To be performed</param>
        /// <param name="replaceValue">Replace value</param>
        /// <returns>New string with values replaced based on regex</returns>
        public string ReplaceValueUsingRegex(string content, string regex, string replaceValue)
        {
            try
            {
                TimeSpan timeSpan = new TimeSpan(0, 0, 0, 0, _regexTimeout);
                Regex getRegex = RegexCache.Instance.GetOrAdd(regex, timeSpan);

                return getRegex.Replace(content, replaceValue);
            }
            catch (Exception ex)
            {
                Exception error = ex;
                if (ex is RegexMatchTimeoutException)
                    error = new RegexMatchTimeoutException(string.Format("Regex Timeout : {0} ::  for Paragraph : {1}", replaceValue, content), ex);

                // Capture error to log
                Logger.Instance.Error(error);
            }

            return content;
        }

        #endregion Matchinger Regex

        #region Content formatting

        /// <summary>
        /// Replaces all kind of notable unicode with appropriate ASCII value
        /// </summary>
        public string ReplaceUnicodes(string content)
        {
            string tempValue = ReplaceUnicodeSpace(content);
            return ReplaceUnicode(tempValue);
        }

        /// <summary>
        /// Replace new line within content to space
        /// </summary>
        public string ReplaceNewLineWithSpace(string content)
        {
            return content.Replace("\n", " ");
        }

        /// <summary>
        /// Remove Square Brackets
        /// </summary>
        public string RemoveSquareBracket(string content)
        {
            string strRegex = @"[\[\]]+";
            return ReplaceValueUsingRegex(content, strRegex, string.Empty);
        }

        /// <summary>
        /// Strips every character other than letters, digits, spaces and square brackets from the specified string.
        /// </summary>
        public string StripSpecialCharacter(string content)
        {
            string strRegex = @"[^a-zA-Z0-9 \[\]]";
            return ReplaceValueUsingRegex(content, strRegex, string.Empty);
        }

        #endregion Content Formatting

        #region Private Methods

        /// <summary>
        /// Replace all kind of notable unicode with appropriate ASCII value
        /// </summary>
        private string ReplaceUnicode(string content)
        {
            // Replaces single and double quotes with appropriate value
            // Includes ‘,’,‚ to be replaced by '
            //includes “,”,„ to be replaced by "
            string strRegex = @"[‘’‚]";
            string newValue = ReplaceValueUsingRegex(content, strRegex, "'");

            strRegex = @"[“”„]";
            newValue = ReplaceValueUsingRegex(newValue, strRegex, "\"");

            // Replaces en and em dashes with a hyphen
            strRegex = @"[–—]";
            newValue = ReplaceValueUsingRegex(newValue, strRegex, "-");

            // Includes ˆ to be replaced by ^
            strRegex = @"ˆ";
            newValue = ReplaceValueUsingRegex(newValue, strRegex, "^");

            // Includes ‹ to be replaced by <
            strRegex = @"‹";
            newValue = ReplaceValueUsingRegex(newValue, strRegex, "<");

            // Includes › to be replaced by >
            strRegex = @"›";
            newValue = ReplaceValueUsingRegex(newValue, strRegex, ">");

            // Removes null characters
            strRegex = @"\u0000";
            newValue = ReplaceValueUsingRegex(newValue, strRegex, "");

            return newValue;
        }

        /// <summary>
        /// Replace Unicode space to normal space
        /// </summary>
        private string ReplaceUnicodeSpace(string content)
        {
            //Replace ˜ and Unicode 00A0 spaces with standard space
            string strRegex = @"[˜\u00A0]";
            return ReplaceValueUsingRegex(content, strRegex, " ");
        }

        #endregion
    }
}
