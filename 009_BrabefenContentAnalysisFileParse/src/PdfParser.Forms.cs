using Aspose.Pdf.Forms;
using System.Text;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    public partial class PdfParser
    {
        private static void ReadFormFields(Field[] fields, StringBuilder sb)
        {
            foreach (Field field in fields ?? new Field[0])
            {
                if (!string.IsNullOrWhiteSpace(field.Value))
                {
                    sb.AppendLine(field.Value.Trim());
                }
            }
        }
    }
}
