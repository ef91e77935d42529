/*
 * Finds e-mail-like tokens and filters them with structural checks on the local part and the
 * domain. GetCollection retries with a simpler pattern when the service returns no collection for
 * the main one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class Email : AlgorithmBase
    {
       private static readonly IEnumerable<string> _regexCollection = new[] { @"\b[a-zA-Z0-9_.-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,6}\b" };

       public Email() : base(_regexCollection, false)
        {
        }

        public override MatchCollection GetCollection(string content, string regularExpression)
        {      
            var collection = _regexService.GetMatchCollection(content, regularExpression, ContentFileId);
            
            if (collection == null)
            {
                // The fallback allows only letters and digits in the local part and domain name,
                // with no dots, underscores or dashes.
                string textStandardRegex = @"\b[a-zA-Z0-9]+@[A-Za-z0-9]+\.[A-Za-z]{2,6}\b";
                collection = base.GetCollection(content, textStandardRegex);
            }
             
            return collection;

        }

        public override bool Validate(string content)
        {
            try
            {
                // Input without an @ makes data[1] throw, which is caught and yields false; text
                // after a second @ is ignored.
                var data = content.Split('@');
                var dotCounter = data[1].Count(x => x == '.');
                if (CheckContentStart(data[0]) && CheckConsecutiveCharacters(data[0])
                    && CheckContentStart(data[1]) && CheckConsecutiveCharacters(data[1])
                    && dotCounter < 3)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating Email : {content}",ex));
            }

            return false;
        }

        private static bool CheckConsecutiveCharacters(string content)
        {
            return !Regex.IsMatch(content, @"([._-]{2})", RegexOptions.IgnoreCase);
        }

        private static bool CheckContentStart(string content)
        {
            return content.StartsWith("-", StringComparison.OrdinalIgnoreCase)
                    || content.StartsWith("_", StringComparison.OrdinalIgnoreCase)
                    || content.StartsWith(".", StringComparison.OrdinalIgnoreCase) 
                    ? false
                    : true;
        }
    }
}
