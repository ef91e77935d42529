/*
 * Recognises French VAT numbers made of FR, a two-character key and nine digits, and checks the
 * key against those digits. An all-digit key is verified with a mod-97 rule; a key containing a
 * letter uses a mod-11 rule fed by the character table.
 */
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class FranceVatNumber : AlgorithmBase
    {
        #region DataMembers

        /// <summary>
        /// Lookup is done after Validate lowercases its input. Digits map to 0-9, and letters other
        /// than i and o map to 10-33; any other character reads as 0 through CheckCharacter.
        /// </summary>
        private readonly Dictionary<char, int> _characterDictionary = new Dictionary<char, int>
        {
            {'0',0},
            {'1',1},
            {'2',2},
            {'3',3},
            {'4',4},
            {'5',5},
            {'6',6},
            {'7',7},
            {'8',8},
            {'9',9},
            {'a',10},
            {'b',11},
            {'c',12},
            {'d',13},
            {'e',14},
            {'f',15},
            {'g',16},
            {'h',17},
            {'j',18},
            {'k',19},
            {'l',20},
            {'m',21},
            {'n',22},
            {'p',23},
            {'q',24},
            {'r',25},
            {'s',26},
            {'t',27},
            {'u',28},
            {'v',29},
            {'w',30},
            {'x',31},
            {'y',32},
            {'z',33}
        };

        private static readonly IEnumerable<string> _regexCollection = new string[] { @"\b(([Ff][Rr]+(?:[ ]*[0-9A-Za-z][ ]*){2})((?:\d[ ]*?){9}))\b" };

        #endregion

        #region Constructors

        public FranceVatNumber()
            : base(_regexCollection)
        {
        }

        #endregion

        #region Public Methods

        public override bool Validate(string content)
        {
            string raw = content.ToLowerInvariant().Replace(" ", string.Empty);
            // With the prefix removed, the first two characters are the key and the rest are the
            // nine digits.
            if (raw.StartsWith("fr", StringComparison.Ordinal)) raw = raw.Substring(2);
            var rawArray = raw.Take(2).ToArray();
            var numberRawArray = raw.Skip(2).Select(c => c.ConvertToInt32() - 48).ToArray();
            var numberRaw = string.Join("", numberRawArray).ConvertToInt32();

            if (rawArray.All(char.IsDigit))
            {
                var firstDigit = string.Join("", rawArray).ConvertToInt32();
                // The digits followed by 12 are taken modulo 97. For 123456789 the number
                // 12345678912 leaves 32, so the key must be "32".
                var firstDigitPass = (string.Join("", numberRawArray.Concat(new[] { 1, 2 })).ConvertToInt64() % 97).ConvertToInt32();
                return firstDigit == firstDigitPass;
            }
            else
            {
                var charAt0 = CheckCharacter(rawArray[0]);
                var charAt1 = CheckCharacter(rawArray[1]);

                // The formula depends on whether the first key character is a digit. For example,
                // "1a" gives 1*24 + (10-10) = 24, so key2 is 2 and key3 is 3, and the nine-digit
                // number plus 3 must then leave 2 modulo 11.
                var key1 = char.IsDigit(rawArray[0]) ? (charAt0 * 24) + (charAt1 - 10) : (charAt0 * 34) + (charAt1 - 100);
                var key2 = key1 % 11;
                int key3 = (key1 / 11) + 1;
                var key4 = (numberRaw + key3) % 11;
                return key2 == key4;
            }
        }

        #endregion

        #region Private Methods

        private int CheckCharacter(char character)
        {
            int value;
            _characterDictionary.TryGetValue(character, out value);
            return value;
        }

        #endregion
    }
}
