/*
 * Classifies a nine-character Spanish identifier by its first character and then checks its
 * control character. Validate removes hyphens and upper-cases the text. GetSpainIdType then picks
 * DNI, NIE or CIF, and the matching routine decides the result. NIE reuses the DNI check after its
 * leading letter is swapped for a digit. An unrecognised type gives false, and so does any
 * exception, which is logged first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class SpainIdentityDocument : AlgorithmBase
    {
        /// <summary>
        /// Matches an alphanumeric, seven digits and an alphanumeric, with an optional hyphen after
        /// the first character and before the last, so the hyphen-free form is nine characters.
        /// </summary>
        private static readonly IEnumerable<string> _regexCollection = new string[]
        {
            @"\b(([0-9A-Za-z])(-)?(\d{7})(-)?([0-9A-Za-z]))\b",
        };

        /// <summary>
        /// Leading letters that mark an NIE; ValidateNIE maps X, Y and Z to 0, 1 and 2.
        /// </summary>
        private readonly string _nieEnityKeys = "XYZ";

        //First Char is CIF ID Key  
        //J and I are control character
        private readonly string _cifEnityKeysSet = "ABCDEFGHJNPQRSUVW";
        /// <summary>
        /// Indexed by the computed CIF control digit 0-9, so digit 0 selects J and digit 1 selects
        /// A.
        /// </summary>
        private readonly string _cifControlKeysSet = "JABCDEFGHI";
        /// <summary>
        /// Indexed by the number's remainder by 23 in ValidateDNI, so remainder 0 selects T.
        /// </summary>
        private readonly string _dniControlKeysSet = "TRWAGMYFPDXBNJZSQVHLCKE";

        public SpainIdentityDocument()
            : base(_regexCollection, false)
        {

        }

        public override bool Validate(string content)
        {
            try
            {
                //Remove hyphen and make to uppercase
                string updatedContent = content.Replace("-", string.Empty).ToUpperInvariant();

                string spainIDType = GetSpainIdType(updatedContent);
                switch (spainIDType)
                {
                    //Validate DNI
                    case "DNI":
                        return ValidateDNI(updatedContent);
                    case "NIE":
                        return ValidateNIE(updatedContent);
                    case "CIF":
                        return ValidateCIF(updatedContent);
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating Spain Identity Document : {content}", exception));
            }
            return false;
        }

        private string GetSpainIdType(string content)
        {
            // The digit test comes first, so a leading digit always means DNI whatever the other
            // characters are.
            if (char.IsDigit(content[0]))
            {
                return "DNI";
            }
            if (_nieEnityKeys.Contains(content[0]))
            {
                return "NIE";
            }
            // A CIF needs both a known type letter and a last character that is a digit or one of
            // the control letters; otherwise an empty type is returned and Validate falls through
            // to false.
            if (_cifEnityKeysSet.Contains(content[0]) && (char.IsDigit(content[8]) || _cifControlKeysSet.Contains(content[8])))
            {
                return "CIF";
            }
            return string.Empty;
        }
        private bool ValidateCIF(string content)
        {
            // Drops the type letter and the control character, leaving the seven middle
            // characters.
            string numberset = content.Substring(1, content.Length - 2);
            char cifTypeKey = content[0];
            char controlChar = content[8];


            int sum1 = 0, sum2 = 0;
            int counter = 0;
            int controlDigit;
            char controlChar2;
            foreach (char c in numberset)
            {
                int digit = c - '0';
                // Even positions are doubled and their digits summed, so 7 becomes 14 and adds 1 +
                // 4 = 5; odd positions are added as they are.
                if (counter % 2 == 0)
                {
                    digit *= 2;
                    while (digit != 0)
                    {
                        sum1 += digit % 10;
                        digit /= 10;
                    }
                }
                else
                {
                    sum2 += digit;
                }

                counter++;
            }

            // The control digit is the distance up to the next multiple of ten: a total of 23
            // gives 3 and then 7, while a total of 30 stays 0.
            controlDigit = (sum1 + sum2) % 10;
            if (controlDigit != 0)
            {
                controlDigit = 10 - (controlDigit);
            }
            controlChar2 = _cifControlKeysSet[controlDigit];


            // Types A, B, E and H must end in the digit, and P, Q, S and W in the letter; other
            // types accept either form.
            if ("ABEH".Contains(cifTypeKey))
            {
                return controlChar - '0' == controlDigit;
            }
            if ("PQSW".Contains(cifTypeKey))
            {
                return controlChar == controlChar2;
            }
            return controlChar == controlChar2 || controlChar - '0' == controlDigit;
        }

        private bool ValidateNIE(string content)
        {
            switch (content[0])
            {
                case 'X':
                    // Swapping the letter for a digit keeps the length at nine, so ValidateDNI
                    // still reads eight digits plus the control letter at index 8.
                    content = '0' + content.Substring(1);
                    break;
                case 'Y':
                    content = '1' + content.Substring(1);
                    break;
                case 'Z':
                    content = '2' + content.Substring(1);
                    break;
                default:
                    return false;
            }

            return ValidateDNI(content);
        }
        private bool ValidateDNI(string content)
        {
            // The first eight characters are read as a number, and its remainder by 23 indexes the
            // letter table; for example, 12345678 mod 23 is 14, which gives Z.
            int key = (content.Substring(0, content.Length - 1).ConvertToInt64() % 23).ConvertToInt32();
            return _dniControlKeysSet[key].Equals(content[8]);
        }
    }
}
