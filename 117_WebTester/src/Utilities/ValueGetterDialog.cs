/*
 * Exposes the prompt's caption, instruction label and text box as string properties: callers set
 * them, show the dialog modally, then read Value.
 */
namespace Web_Tester.Utilities
{
  using System.Windows.Forms;


  public partial class ValueGetterDialog : Form
  {
    public ValueGetterDialog()
    {
      this.InitializeComponent();
    }

    public string Title
    {
      get => this.Text;

      set => this.Text = value;
    }

    public string Instruction
    {
      get => this.w_lbInstruction.Text;

      set => this.w_lbInstruction.Text = value;
    }

    /// <summary>
    /// Reads the text box live, so it returns whatever was typed even after Cancel; check the
    /// dialog result first.
    /// </summary>
    public string Value
    {
      get => this.w_tbValue.Text;

      set => this.w_tbValue.Text = value;
    }
  }
}
