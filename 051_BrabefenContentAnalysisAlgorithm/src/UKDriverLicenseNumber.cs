/*
 * Validates a UK driving licence number. The matched pattern is a five-character letter block
 * padded with trailing 9s, six digits, a two-character block, three alphanumerics and two digits.
 * Validate removes spaces and splits the string by position. The two character blocks go to
 * IsValidNameData and the six digits to IsValidBirthData. Any exception is logged and yields
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class UKDriverLicenseNumber : AlgorithmBase
    {
        /// <summary>
        /// Letters must lead each padded block, so 9s only trail: AB999 and MORGA both match.
        /// </summary>
        private static readonly IEnumerable<string> _regexCollection = new string[]
        {
            @"\b(([A-Za-z]{2}[9]{3}|[A-Za-z]{3}[9]{2}|[A-Za-z]{4}[9]{1}|[A-Za-z]{5})([0-9]{6})([A-Za-z]{1}[9]{1}|[A-Za-z]{2})(?:[A-Za-z0-9]){3}([ ]*[0-9]{2}))\b",
        };

        public UKDriverLicenseNumber()
            : base(_regexCollection, false)
        {
        }

        public override bool Validate(string content)
        {

            string updatedContent = content;
            try
            {
                updatedContent = updatedContent.Replace(" ", string.Empty);

                // Characters 0-4 form the letter block, 5-10 the six digits and 11-12 the
                // two-character block.
                string surnameFirstFiveCharacter = updatedContent.Substring(0, 5);

                string birthDateSet = updatedContent.Substring(5, 6);

                string sixNumberSequenceFollowingTheFirstLetter = updatedContent.Substring(11, 2);


                if (IsValidNameData(surnameFirstFiveCharacter) && IsValidNameData(sixNumberSequenceFollowingTheFirstLetter) && IsValidBirthData(birthDateSet))
                {
                    return true;
                }
                return false;
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating UK Driving License Number: {updatedContent}. Error: {exception}"));
                return false;
            }
        }

        private bool IsValidNameData(string name)
        {
            // Collects the digits in the segment; a segment of letters only is accepted.
            int[] integerDigitsSet = name.Where(char.IsDigit).Select(c => c.ConvertToInt32() - '0').ToArray();

            if (integerDigitsSet.Length != 0)
            {
                // Rejects a segment that begins with its digits or has more than three of them;
                // otherwise every digit must be 9, so AB999 passes, 99ABC fails and A9999 fails
                // with four digits.
                if ((name.StartsWith(string.Join("", integerDigitsSet), StringComparison.OrdinalIgnoreCase)) || integerDigitsSet.Length > 3)
                {
                    return false;
                }
                return integerDigitsSet.All(c => c.Equals(9));
            }
            return true;
        }

        private bool IsValidBirthData(string birthdata)
        {
            if (birthdata.All(char.IsDigit))
            {
                int[] validMaleMonths = { 1, 51, 3, 53, 5, 55, 7, 57, 8, 58, 10, 60, 12, 62 };
                int[] validMale31DaysMonths = { 4, 54, 6, 56, 9, 59, 11, 61 };

                // Reads characters 1-2 as the month and 3-4 as the day, skipping character 0; a
                // month may have 50 added, so 62 is treated like 12.
                int monthValue = birthdata.Substring(1, 2).ConvertToInt32();
                int dateValue = birthdata.Substring(3, 2).ConvertToInt32();

                // Thirty-one-day months allow days 1-31, the second list allows 1-30 and February
                // (2 or 52) allows 1-29; any other month or a non-digit segment returns false.
                if (validMaleMonths.Contains(monthValue))
                {
                    return dateValue >= 1 && !(dateValue > 31);
                }

                if (validMale31DaysMonths.Contains(monthValue))
                {
                    return dateValue >= 1 && !(dateValue > 30);
                }

                if (monthValue == 2 || monthValue == 52)
                {
                    return dateValue >= 1 && !(dateValue > 29);
                }
            }
            return false;
        }
    }
}
