/*
 * Splits text into paragraphs of a fixed number of words, where each paragraph after the first
 * repeats the last words of the one before. Both values are fixed when the helper is built. The
 * parsers pass 50 words with an overlap of 25 by default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    public class ParsingRulesHelper
    {
        private readonly int _noOfWordsPerParagraph;
        private readonly int _overLappingWordsInParagraph;

        public ParsingRulesHelper(int noOfWordsPerParagraph, int overLappingWordsInParagraph)
        {
            _noOfWordsPerParagraph = noOfWordsPerParagraph;
            _overLappingWordsInParagraph = overLappingWordsInParagraph;
        }

        public List<string> ParseByWordsOverlappingRule(string fileText)
        {
            List<string> wordList =
                fileText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
            return GenerateListOfParagraph(wordList);
        }

        public List<string> ParseByWordsOverlappingRule(IEnumerable<string> fileText)
        {
            List<string> wordList =
                fileText.SelectMany(s => s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToList();
            return GenerateListOfParagraph(wordList);
        }

        /// <summary>
        /// Builds the windows over the word list. Each full window steps back by the overlap. For
        /// 100 words with size 50 and overlap 25, the windows are words 0–49, 25–74 and 50–99. The
        /// leftover 75–99 is added as a last, shorter paragraph. An empty list gives no paragraphs.
        /// </summary>
        private List<string> GenerateListOfParagraph(List<string> wordList)
        {
            List<string> paragraphList = new List<string>();
            if (wordList.Count == 0)
                return paragraphList;
            int noOfParagraphCounter = 0;
            var paragraph = new StringBuilder();
            for (int index = 0; index < wordList.Count; index++)
            {
                paragraph.Append(wordList[index].Trim() + " ");
                noOfParagraphCounter++;
                if (noOfParagraphCounter >= _noOfWordsPerParagraph)
                {
                    paragraphList.Add(paragraph.ToString().Trim());
                    // When a window fills, the index moves back by the overlap. With the loop
                    // increment, the next window starts that many words before the end of the one
                    // just closed.
                    index -= _overLappingWordsInParagraph;
                    paragraph.Clear();
                    noOfParagraphCounter = 0;
                }
            }
            if (paragraph.Length > 0)
                paragraphList.Add(paragraph.ToString().Trim());
            return paragraphList;
        }
    }
}
