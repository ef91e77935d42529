/*
 * Text matcher built on a set of regular expressions: it finds, tests, replaces and validates
 * content against them and exposes matches through RegexMatches. ContentFileId ties it to a file
 * id, which may be null.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Brabefen.ContentAnalysis.Common.Interfaces
{
    public interface IAlgorithm
    {
        IEnumerable<string> RegularExpressions { get; set; }

        bool IsStripSpecialChars { get; }

        IList<string> RegexMatches { get; }

        IEnumerable<string> FindMatches(string content);

        bool IsContain(string content, IEnumerable<string> keywordList);

        string ReplaceContent(string content, string replaceValue);

        bool Validate(string content);

        /// <summary>
        /// Returns the .NET MatchCollection for one expression passed in explicitly, instead of
        /// using the stored RegularExpressions.
        /// </summary>
        MatchCollection GetCollection(string content, string regularExpression);

        int? ContentFileId { get; set; }
    }
}
