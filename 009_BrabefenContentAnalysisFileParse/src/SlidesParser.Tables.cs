using Aspose.Slides;
using System.Text;
using System.Text.RegularExpressions;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    public partial class SlidesParser
    {
        private static StringBuilder GetTableData(Table table)
        {
            var sb = new StringBuilder();
            foreach (Row row in table.Rows)
            {
                foreach (Cell cell in row)
                {
                    string cellText = cell.TextFrame?.Text.Trim();
                    if (!string.IsNullOrWhiteSpace(cellText))
                    {
                        sb.AppendLine(Regex.Replace(cellText, @"\s+", " "));
                    }
                }
            }
            return sb;
        }
    }
}
