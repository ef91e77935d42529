using Aspose.Words.Tables;
using System.Collections.Generic;
using System.Text;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    public partial class DocParser
    {
        private void GetValueFromTables(List<TableCollection> tableCollections)
        {
            StringBuilder sb = new StringBuilder();

            foreach (TableCollection tables in tableCollections)
            {
                foreach (Table table in tables)
                {
                    foreach (Row row in table.Rows)
                    {
                        sb.Append(row.ToTxt().Trim() + " ");
                    }
                }
            }
            FileInformation.PlainText = (FileInformation.PlainText + " " + sb.ConvertToString()).Trim();
            _listOfParagraph.AddRange(_parsingRulesHelper.ParseByWordsOverlappingRule(sb.ConvertToString()));
        }
    }
}
