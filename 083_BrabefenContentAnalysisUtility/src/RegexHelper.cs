/*
 * Cleans text with regular expressions, and each run is bounded by a timeout read from the
 * "RegexTimeout" setting in milliseconds, or 1000 when that setting is empty.
 * ApplyRegexForCorpusItem chains the private steps: unusual spaces become plain spaces,
 * typographic quotes and dashes become ASCII, and then every character outside a whitelist is
 * removed. Each replacement goes through ReplaceValueUsingRegex, which logs a timeout and returns
 * the input unchanged. GetMatchCollection returns null rather than an empty collection when
 * nothing matches or an error occurs.
 */
using System;
using System.Text.RegularExpressions;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Utility
{
    public static class RegexHelper
    {
        /// <summary>
        /// Applies the regex for corpus item.
        /// </summary>
        /// <param name="inputContent">Content of the input.</param>
        /// <returns>Regex applied Content</returns>
        public static string ApplyRegexForCorpusItem(string inputContent)
        {
            // The mapping runs before the whitelist pass; otherwise curly quotes and long dashes
            // would be deleted instead of kept as ASCII, so “Hi”—there becomes "Hi"-there.
            var result = ReplaceUnicodeSpace(inputContent);
            // In this verbatim string the doubled quote stands for one double quote, and \s keeps
            // all whitespace, including line breaks.
            var regularExpression = @"[^a-zA-Z0-9_ @.&?!:;',\[\-\](){}""\s]";
            return ReplaceValueUsingRegex(ReplaceUnicode(result), regularExpression, string.Empty);
        }
        public static string RemoveSquareBracket(string inputContent)
        {
            // The plus removes a run of brackets in one match, so "[[a]]" becomes "a".
            var regularExpression = @"[\[\]]+";
            return ReplaceValueUsingRegex(inputContent, regularExpression, string.Empty);
        }
        public static string ReplaceNewLineWithSpace(string inputContent)
        {
            // Only "\n" is replaced, so a Windows line break "\r\n" becomes "\r ".
            return inputContent.Replace("\n", " ");
        }
        public static string StripSpecialCharacter(string inputContent)
        {
            // Keeps letters, digits, spaces and square brackets; "a-b_c!" becomes "abc".
            var regularExpression = @"[^a-zA-Z0-9 \[\]]";
            return ReplaceValueUsingRegex(inputContent, regularExpression, string.Empty);
        }
        public static string StripFileNameSpecialCharacter(string inputContent)
        {
            // Drops characters such as ? : " / \ * < > |, so "a:b?.txt" becomes "ab.txt".
            var regularExpression = @"[^a-zA-Z0-9_ @.&!;',\[\-\](){}\+\=\`\~\%\#\$]";
            return ReplaceValueUsingRegex(inputContent, regularExpression, string.Empty);
        }
        #region "Helper methods"
        public static string ReplaceValueUsingRegex(string inputContent, string regularExpression, string replaceValue)
        {
            try
            {
                // The setting is read on every call, so a changed timeout applies to the next
                // replacement.
                var regexTimeout = string.IsNullOrEmpty(SettingHelper.GetSettingValue("RegexTimeout")) ? 1000 : SettingHelper.GetSettingValue("RegexTimeout").ConvertToInt32();
                var timeSpan = new TimeSpan(0, 0, 0, 0, regexTimeout);
                return Regex.Replace(inputContent, regularExpression, replaceValue, RegexOptions.None, timeSpan);
            }
            catch (RegexMatchTimeoutException timeoutException)
            {
                var ex = new RegexMatchTimeoutException("Regex Timeout : " + replaceValue + " ::  for Paragraph : " + inputContent, timeoutException);
                Logger.Instance.Error(ex);
                // On timeout the caller gets the original text, so that input passes through
                // uncleaned.
                return inputContent;
            }
        }

        public static MatchCollection GetMatchCollection(string inputContent, string regularExpression)
        {
            // Passes 0 as the file id, which is used only in the timeout log message.
            return GetMatchCollection(inputContent, regularExpression, 0);
        }

        public static MatchCollection GetMatchCollection(string inputContent, string regularExpression, int? fileId)
        {
            try
            {
                var regexTimeout = string.IsNullOrEmpty(SettingHelper.GetSettingValue("RegexTimeout")) ? 1000 : SettingHelper.GetSettingValue("RegexTimeout").ConvertToInt32();
                var timeSpan = new TimeSpan(0, 0, 0, 0, regexTimeout);
                var regex = new Regex(regularExpression, RegexOptions.None, timeSpan);
                // IsMatch and Matches each run the pattern, and each run has its own timeout.
                if (regex.IsMatch(inputContent))
                {
                    var matchCollection = regex.Matches(inputContent);
                    if (matchCollection.Count >= 0)
                    {
                        return matchCollection;
                    }
                }
            }
            catch (RegexMatchTimeoutException ex)
            {
                var regexMatchTimeoutException = new RegexMatchTimeoutException($"Regex Timeout for '{regularExpression}' for content '{inputContent}' for file ID '{fileId}'", ex);
                Logger.Instance.Error(regexMatchTimeoutException);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            // Reached when nothing matches, on a timeout, or on any other error such as an invalid
            // pattern, so callers must check for null.
            return null;
        }
        private static string ReplaceUnicode(string inputContent)
        {
            var regularExpression = "[‘’‚]";
            var result = ReplaceValueUsingRegex(inputContent, regularExpression, "'");

            regularExpression = "[“”„]";
            result =ReplaceValueUsingRegex(result, regularExpression, "\"");

            regularExpression = "[–—]";
            result = ReplaceValueUsingRegex(result, regularExpression, "-");

            regularExpression = "ˆ";
            result = ReplaceValueUsingRegex(result, regularExpression, "^");

            regularExpression = "‹";
            result = ReplaceValueUsingRegex(result, regularExpression, "<");

            regularExpression = "›";
            result = ReplaceValueUsingRegex(result, regularExpression, ">");

            // The C# escape produces a null character, which is removed.
            regularExpression = "\0";
            return ReplaceValueUsingRegex(result, regularExpression, "");
        }
        private static string ReplaceUnicodeSpace(string inputContent)
        {
            // Both the small tilde and the non-breaking space become an ordinary space.
            var regularExpression = "[˜\u00A0]";
            return ReplaceValueUsingRegex(inputContent, regularExpression, " ");
        }
        #endregion
    }
}
