/*
 * Finds identity codes of six digits, a sign (-, + or a), three digits and a check character, in
 * text mentioning one of the listed keywords, and verifies the date, the three-digit number and
 * the check character. Matching runs on lower-cased text, which the lower-case letter keys in
 * _characterDictionary depend on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;


namespace Brabefen.ContentAnalysis.Algorithms
{
    public class FinlandNationalId : AlgorithmBase
    {
        private readonly IEnumerable<string> _keywords = new List<string> { "sosiaaliturvatunnus", "sotu", "henkilötunnus", "hetu", "personbeteckning", "personnummer" };
        /// <summary>
        /// Maps check letters to the remainders 10 to 30 they stand for; remainders below 10 are
        /// checked as the digit itself.
        /// </summary>
        private readonly Dictionary<char, int> _characterDictionary = new Dictionary<char, int>
                                                                          {
                                                                              {'a',10},
                                                                              {'b',11},
                                                                              {'c',12},
                                                                              {'d',13},
                                                                              {'e',14},
                                                                              {'f',15},
                                                                              {'h',16},
                                                                              {'j',17},
                                                                              {'k',18},
                                                                              {'l',19},
                                                                              {'m',20},
                                                                              {'n',21},
                                                                              {'p',22},
                                                                              {'r',23},
                                                                              {'s',24},
                                                                              {'t',25},
                                                                              {'u',26},
                                                                              {'v',27},
                                                                              {'w',28},
                                                                              {'x',29},
                                                                              {'y',30},
                                                                          };

        private static readonly IEnumerable<string> _regexCollection = new[] { @"\b(\d{6})([-+a])(\d{3})([0-9a-z])\b" };

        public FinlandNationalId()
            : base(_regexCollection, false)
        {

        }

        public override IEnumerable<string> FindMatches(string content)
        {
            string lowerCaseContent = content.ToLowerInvariant();

            return IsContain(lowerCaseContent, _keywords)
                       ? base.FindMatches(lowerCaseContent)
                       : Enumerable.Empty<string>();
        }

        public override bool Validate(string content)
        {

            try
            {
                //Date
                DateTime dateResult;
                var cultureInfo = new CultureInfo("en-US");

                // The first six digits must form a valid ddMMyy date.
                if (!DateTime.TryParseExact(content.Substring(0, 6), "ddMMyy",
                   cultureInfo, DateTimeStyles.None, out dateResult))
                    return false;

                // Removing the sign at index 6 and then the last character leaves the nine digits
                // as a number; e.g. 010190-123m becomes 010190123m and then 10190123.
                string contentRemoveControlSign = content.Remove(6, 1);
                int contentToInt32 = contentRemoveControlSign.Remove(contentRemoveControlSign.Length - 1).ConvertToInt32();
                // Three-digit numbers 000 and 001 are rejected.
                if (contentToInt32 % 1000 < 2)
                    return false;

                // Example: 10190123 mod 31 = 20, so the check character must map to 20, which is
                // m, and 010190-123m passes.
                int remainder = contentToInt32 % 31;
                int validChar = content[content.Length - 1];
                // validChar holds the character code, so validChar - 48 turns a digit character
                // into its value. A digit where a letter is due throws KeyNotFoundException, which
                // is caught below and gives false.
                return remainder >= 10 ? _characterDictionary[(char)validChar].Equals(remainder) : remainder == validChar - 48;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating Finland National Id : {content}",ex));
            }

            return false;
        }
    }
}
