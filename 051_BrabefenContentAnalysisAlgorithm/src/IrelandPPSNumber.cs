/*
 * Finds seven digits followed by one or two letters in text mentioning a PPS keyword and verifies
 * the check letter with a weighted modulus-23 sum. Eight-character values use the seven digits
 * alone; nine-character values also add the second letter's number times 9 before the letter at
 * index 7 is compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class IrelandPPSNumber : AlgorithmBase
    {
        /// <summary>
        /// Maps remainders to lower-case check letters, with 0 meaning w; the nine-character path
        /// also reads it in reverse to turn a letter into its number.
        /// </summary>
        private readonly Dictionary<int, char> _characterDictionary = new Dictionary<int, char>
        {
            {1,'a'},
            {2,'b'},
            {3,'c'},
            {4,'d'},
            {5,'e'},
            {6,'f'},
            {7,'g'},
            {8,'h'},
            {9,'i'},
            {10,'j'},
            {11,'k'},
            {12,'l'},
            {13,'m'},
            {14,'n'},
            {15,'o'},
            {16,'p'},
            {17,'q'},
            {18,'r'},
            {19,'s'},
            {20,'t'},
            {21,'u'},
            {22,'v'},
            {0,'w'},
            {24,'x'},
            {25,'y'},
            {26,'z'}
        };

        private readonly int[] _weight = { 8, 7, 6, 5, 4, 3, 2, 9 };

        private readonly IEnumerable<string> _keywords = new List<string>
                                                             {
                                                                 "personal public service number", "pps number",
                                                                 "pps num", "pps no.", "pps #", "pps#",
                                                                 "public services card",
                                                                 "uimhir phearsanta seirbhíse poiblí","uimh. psp","psp","ppsn"
                                                             };

        private static readonly IEnumerable<string> _regexCollection = new[] { @"\b\d{7}[a-z]{1,2}\b" };

        public IrelandPPSNumber()
            : base(_regexCollection, false)
        {
        }

        public override IEnumerable<string> FindMatches(string content)
        {
            // Lower-casing is required because the dictionary holds lower-case letters.
            var lowerCaseContent = content.ToLowerInvariant();
            return IsContain(lowerCaseContent, _keywords)
                       ? base.FindMatches(lowerCaseContent)
                       : Enumerable.Empty<string>();
        }

        public override bool Validate(string content)
        {
            try
            {
                // All-zero digit parts are rejected before the checksum is computed.
                if (IsZeroFormatNumber(content.Substring(0, 7))) return false;

                var contentCharArray = content.ToCharArray();
                var checkSum = 0;
                // Example: 1234567 gives 1·8+2·7+3·6+4·5+5·4+6·3+7·2 = 112.
                for (var i = 0; i <= 6; i++)
                    checkSum += (contentCharArray[i] - '0') * _weight[i];

                return content.Length == 8 ? ValidateCheckDigit(checkSum, contentCharArray)
                                          : ValidateNewFormat(checkSum, contentCharArray);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating Ireland Personal Public Service Number : {content}", ex));
            }

            return false;
        }
        private bool ValidateCheckDigit(int checkSum, char[] charArray)
        {
            // Continuing the example, 112 mod 23 = 20, which maps to t, so 1234567t passes.
            var remainder = checkSum % 23;
            var checkDigit = _characterDictionary[remainder];
            return charArray[7].Equals(checkDigit);
        }

        private bool ValidateNewFormat(int checkSum, char[] charArray)
        {
            var lastChar = charArray[8];
            // The second letter's key is weighted by 9; e.g. with a, key 1, 112 + 9 = 121 and 121
            // mod 23 = 6, which maps to f, so 1234567fa passes.
            var newFormatChecksum = _characterDictionary.FirstOrDefault(x => x.Value.Equals(lastChar)).Key * _weight[7];
            var newchecksum = checkSum + newFormatChecksum;
            return ValidateCheckDigit(newchecksum, charArray);
        }
    }
}
