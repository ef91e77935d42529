/*
 * Finds German driving licence numbers, but only in text that mentions a licence keyword in German
 * or English. FindMatches lowercases the text and runs the base pattern matching only when a
 * keyword is present. Validate then removes separators and checks the length and the digit
 * positions of each candidate. Two layouts are accepted: eleven characters with digits at fixed
 * positions, or one character followed by seven digits.
 */
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class GermanyDriverLicenseNumber : AlgorithmBase
    {
        #region DataMembers

        /// <summary>
        /// FindMatches only lowercases before searching, so umlaut, u and ue spellings each need
        /// their own lowercase entry.
        /// </summary>
        private readonly IEnumerable<string> _keywords = new string[] {
            "führerschein",
            "fuhrerschein",
            "fuehrerschein",
            "führerscheinnummer",
            "fuhrerscheinnummer",
            "fuehrerscheinnummer",
            "führerschein-",
            "fuhrerschein-",
            "fuehrerschein-",
            "führerscheinnummernr",
            "fuhrerscheinnummernr",
            "fuehrerscheinnummernr",
            "führerscheinnummerklasse",
            "fuhrerscheinnummerklasse",
            "fuehrerscheinnummerklasse",
            "führerschein- nr",
            "fuhrerschein- nr",
            "fuehrerschein- nr",
            "führerschein- klasse",
            "fuhrerschein- klasse",
            "fuehrerschein- klasse",
            "führerscheinnummernr",
            "fuhrerscheinnummernr",
            "fuehrerscheinnummernr",
            "führerscheinnummerklasse",
            "fuhrerscheinnummerklasse",
            "fuehrerscheinnummerklasse",
            "führerschein- nr",
            "fuhrerschein- nr",
            "fuehrerschein- nr",
            "führerschein- klasse",
            "fuhrerschein- klasse",
            "fuehrerschein- klasse",
            "dl",
            "dls",
            "driv lic",
            "driv licen",
            "driv license",
            "driv licenses",
            "driv licence",
            "driv licences",
            "driv lic",
            "driver licen",
            "driver license",
            "driver licenses",
            "driver licence",
            "driver licences",
            "drivers lic",
            "drivers licen",
            "drivers license",
            "drivers licenses",
            "drivers licence",
            "drivers licences",
            "driver's lic",
            "driver's licen",
            "driver's license",
            "driver's licenses",
            "driver's licence",
            "driver's licences",
            "driving lic",
            "driving licen",
            "driving license",
            "driving licenses",
            "driving licence",
            "driving licences",
            "nr-führerschein",
            "nr-fuhrerschein",
            "nr-fuehrerschein",
            "no-führerschein",
            "no-fuhrerschein",
            "no-fuehrerschein",
            "n-führerschein",
            "n-fuhrerschein",
            "n-fuehrerschein",
            "nr-führerschein",
            "nr-fuhrerschein",
            "nr-fuehrerschein",
            "no-führerschein",
            "no-fuhrerschein",
            "no-fuehrerschein",
            "n-führerschein",
            "n-fuhrerschein",
            "n-fuehrerschein",
            "ausstellungsdatum",
            "ausstellungsort",
            "ausstellende behöde",
            "ausstellende behorde",
            "ausstellende behoerde"
        };

        /// <summary>
        /// The first alternative is eleven characters: letter-or-digit, two digits, six
        /// letters-or-digits, a digit, and a final letter-or-digit. The second is one
        /// letter-or-digit and seven digits. Each character may be followed by one space, dot or
        /// hyphen. Only lowercase letters appear because FindMatches lowercases the content before
        /// matching.
        /// </summary>
        private static readonly IEnumerable<string> _regexCollection = new string[] { @"\b([a-z0-9][ .-]?([0-9][ .-]?){2}([a-z0-9][ .-]?){6}[0-9][ .-]?[a-z0-9])\b|\b([a-z0-9][ .-]?(\d[ .-]?){6}[0-9])\b" };

        #endregion

        #region Constructors

        /// <summary>
        /// Passes isStripSpecialChars as false; the spaces, dots and hyphens the pattern allows are
        /// removed by Validate itself.
        /// </summary>
        public GermanyDriverLicenseNumber()
            : base(_regexCollection, isStripSpecialChars: false)
        {
        }

        #endregion

        #region Public Methods

        public override IEnumerable<string> FindMatches(string content)
        {
            string tempContent = content.ToLowerInvariant();
            // Without a keyword the text yields no matches at all, however number-like it is.
            if (IsContain(tempContent, this._keywords))
                return base.FindMatches(tempContent);

            return Enumerable.Empty<string>();
        }

        public override bool Validate(string content)
        {
            string temp = content;
            try
            {
                temp = _regexService.ReplaceValueUsingRegex(content, @"[ .-]", string.Empty);
                // All-zero strings of either accepted length are rejected before the layout
                // checks.
                if (temp.Equals("00000000000") || temp.Equals("00000000")) return false;
                switch (temp.Length)
                {
                    // Eight characters: the first may be a letter, and the other seven must be
                    // digits.
                    case 8: return temp.Skip(1).All(char.IsDigit);
                    // Eleven characters: only positions 1, 2 and 9 are checked as digits, so
                    // "a12bcdefg3h" passes; the other positions stay as the regex shaped them.
                    case 11: return char.IsDigit(temp[1]) && char.IsDigit(temp[2]) && char.IsDigit(temp[9]);
                    default: return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception(string.Format("An error occurred while validating Germany Driving License Number: {0}. Error: {1}",
                    temp, ex)));
                return false;
            }
        }



        #endregion
    }
}
