/*
 * Validates a Spanish VAT number written as ES followed by nine characters. Validate drops the ES
 * prefix and requires the seven middle characters to be digits. It then chooses a check from the
 * type character and from whether the last character is a digit or a letter. Juridical types use
 * CalculateControlDigit and compare the digit directly, or look up a letter in a 1-10 table.
 * Person types take the remainder by 23 and look it up in a 1-23 letter table through
 * VerifyControlChar. A type missing from the applicable list, or any exception, yields false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class SpainVatNumber : AlgorithmBase
    {
        /// <summary>
        /// ES in either case, then an alphanumeric type, seven digits and an alphanumeric control
        /// character, eleven characters in all.
        /// </summary>
        private static readonly IEnumerable<string> _regexCollection = new string[]
        {
            "\\b([Ee][Ss])[0-9A-Za-z][\\d]{7}[0-9A-Za-z]\\b", 
        };

        /// <summary>
        /// Types checked only when the control character is a digit.
        /// </summary>
        private static readonly List<char> _nationalJuridicalCompanyTypes = new List<char>() { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'J', 'U', 'V' };
        /// <summary>
        /// Types checked when the control character is a letter; this list is tried before the
        /// person list.
        /// </summary>
        private static readonly List<char> _nonNationalJuridicalCompanyTypes = new List<char>() { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'N', 'P', 'Q', 'R', 'S', 'W' };
        private static readonly List<char> _personCompanyTypes = new List<char>() { 'K', 'L', 'M', 'X', 'Y', 'Z', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

        /// <summary>
        /// Maps the CalculateControlDigit result 1-10 to a letter, so 10 gives J.
        /// </summary>
        private static readonly Dictionary<int, char> _nonNationalJuridicalMapping = new Dictionary<int, char>() { { 1, 'A' }, { 2, 'B' }, { 3, 'C' }, { 4, 'D' }, { 5, 'E' }, { 6, 'F' }, { 7, 'G' }, { 8, 'H' }, { 9, 'I' }, { 10, 'J' } };
        /// <summary>
        /// Keys start at 1, one above the remainder by 23, so remainder 0 looks up key 1 and gets
        /// T.
        /// </summary>
        private static readonly Dictionary<int, char> _personMapping = new Dictionary<int, char>() { { 1, 'T' }, { 2, 'R' }, { 3, 'W' }, { 4, 'A' }, { 5, 'G' }, { 6, 'M' }, { 7, 'Y' }, { 8, 'F' }, { 9, 'P' }, { 10, 'D' }, { 11, 'X' }, { 12, 'B' }, { 13, 'N' }, { 14, 'J' }, { 15, 'Z' }, { 16, 'S' }, { 17, 'Q' }, { 18, 'V' }, { 19, 'H' }, { 20, 'L' }, { 21, 'C' }, { 22, 'K' }, { 23, 'E' } };

        public SpainVatNumber()
            : base(_regexCollection, false)
        {
        }

        public override bool Validate(string content)
        {
            try
            {
                // Takes the nine characters after the two-letter country prefix and upper-cases
                // them.
                string updatedStr = content.Substring(2, 9).ToUpperInvariant();
                char cifCompanyType = updatedStr[0];
                char cifControlNumChar = updatedStr[8];

                string mainBody = updatedStr.Substring(1, 7);
                char[] mainBodyChars = mainBody.ToCharArray();
                // If any middle character is not a digit, the checks are skipped and the result is
                // false.
                if (mainBodyChars.All(char.IsDigit))
                {
                    int[] intValueArr = mainBodyChars.Select(x => x - '0').ToArray();
                    //validation
                    if (char.IsDigit(cifControlNumChar))
                    {
                        //control char is number
                        if (_nationalJuridicalCompanyTypes.Contains(cifCompanyType))
                        {
                            int controlDigit = CalculateControlDigit(intValueArr);
                            // CalculateControlDigit returns 10 when the weighted sum ends in 0;
                            // modulo 10 turns that into 0 so it can equal a single digit.
                            if (cifControlNumChar - '0' == controlDigit % 10)
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        if (_nonNationalJuridicalCompanyTypes.Contains(cifCompanyType))
                        {
                            int controlDigit = CalculateControlDigit(intValueArr);
                            return VerifyControlChar(_nonNationalJuridicalMapping, controlDigit, cifControlNumChar);
                        }
                        else if (_personCompanyTypes.Contains(cifCompanyType))
                        {
                            // Y and Z become 1 and 2 so they can lead the number; X, K, L and M
                            // stay letters and are left out, leaving only the seven middle digits.
                            if (cifCompanyType.Equals('Y'))
                            {
                                cifCompanyType = '1';
                            }
                            else if (cifCompanyType.Equals('Z'))
                            {
                                cifCompanyType = '2';
                            }

                            string strToSolve = mainBody;
                            
                            if (char.IsDigit(cifCompanyType))
                            {
                                strToSolve = cifCompanyType + mainBody;
                            }
                            
                            // The string has eight digits for Y, Z and digit types and seven
                            // digits otherwise; its remainder by 23, plus one, is a key from 1 to
                            // 23, all present in _personMapping.
                            long controlDigit = (strToSolve.ConvertToInt64() % 23) + 1;

                            return VerifyControlChar(_personMapping, controlDigit, cifControlNumChar);
                        }
                    }
                }
                return false;
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating Spain VAT Number : {content}",exception));
            }
            return false;
        }

        private int CalculateControlDigit(int[] nArr)
        {
            int evenSum = 0, oddSum = 0;
            // Only the first seven entries are read, matching the seven-digit body.
            for (int i = 0; i < 7; i++)
            {
                if (i % 2 == 0)//even
                {
                    // For a digit d, d / 5 + (2 * d) % 10 equals the digit sum of 2 * d: 7 gives 1
                    // + 4 = 5.
                    evenSum += (nArr[i] / 5) + ((2 * nArr[i]) % 10);
                }
                else //odd
                {
                    oddSum += nArr[i];
                }
            }
            // Returns 1 through 10, never 0; a total ending in 0 yields 10.
            return 10 - (oddSum + evenSum) % 10;
        }

        private bool VerifyControlChar(Dictionary<int, char> charDictionary, long expectedControlDigit, char originalControlChar)
        {
            // The keys passed in always lie within the table's range, so First finds an entry.
            char expectedCharAgainstNumber = charDictionary.First(x => x.Key == expectedControlDigit).Value;
            if (originalControlChar.Equals(expectedCharAgainstNumber))
            {
                return true;
            }
            return false;
        }


    }
}
