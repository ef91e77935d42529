using Aspose.Pdf.Forms;

namespace Brabefen.Cloud.Redaction.Commands
{
    public sealed partial class Pdf
    {
        private void RedactFormFields(Field[] fields)
        {
            foreach (Field field in fields)
            {
                field.Value = RedactContent<Pdf>(field.Value, Regex, RedactionOptions.ReplacementText);
            }
        }
    }
}
