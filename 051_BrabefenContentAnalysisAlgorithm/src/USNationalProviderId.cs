/*
 * Validates ten-digit numbers, allowing spaces or hyphens between the digits, by prepending a
 * prefix and running the inherited Luhn10 validation on the result.
 */
using System;
using System.Collections.Generic;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class USNationalProviderId : Luhn10
    {
        private static readonly IEnumerable<string> _regexCollection = new string[]
         {
            @"\b((?:\d[ -]*?){10})\b",
         };

        public USNationalProviderId()
            : base(_regexCollection)
        {
        }

        public override bool Validate(string content)
        {
            try
            {
                string messagePrefix = "80840";
                // The USNationalProviderID_Prefix setting is used when non-empty; otherwise the
                // built-in default applies. The setting is read twice, once for the test and once
                // for the value.
                string preSetUpPrefix = string.IsNullOrEmpty(SettingHelper.GetSettingValue(@"USNationalProviderID_Prefix")) ? messagePrefix : SettingHelper.GetSettingValue(@"USNationalProviderID_Prefix");

                // The content is passed as matched, with any spaces or hyphens, behind the prefix.
                string prefixIncludedContent = preSetUpPrefix + content;

                return base.Validate(prefixIncludedContent);
            }
            catch (Exception exception)
            {
                // Logs the failure and returns false, so no exception escapes Validate.
                Logger.Instance.Error(new Exception($"An error occurred while validating USNPI Number: {content}. Error: {exception}"));
                return false;
            }
        }
    }
}
