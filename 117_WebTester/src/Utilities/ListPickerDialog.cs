/*
 * Lets the user pick one of the given values: callers set Title and Instruction, show the dialog
 * modally, then read SelectedValue after OK.
 */
namespace Web_Tester.Utilities
{
  using System.Windows.Forms;

  public class ListPickerDialog : Form
  {
    private readonly Label w_lbInstruction = new Label();
    private readonly ListBox w_lbValues = new ListBox();
    private readonly Button w_bOK = new Button();

    public ListPickerDialog(string[] values)
    {
      this.ClientSize = new System.Drawing.Size(360, 260);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.StartPosition = FormStartPosition.CenterParent;
      this.MinimizeBox = this.MaximizeBox = false;
      this.w_lbInstruction.SetBounds(10, 8, 340, 30);
      this.w_lbValues.SetBounds(10, 40, 340, 175);
      this.w_lbValues.Items.AddRange(values);
      if (values.Length > 0) this.w_lbValues.SelectedIndex = 0;
      this.w_lbValues.DoubleClick += (s, e) => { if (this.w_bOK.Enabled) this.w_bOK.PerformClick(); };
      this.w_lbValues.SelectedIndexChanged += (s, e) => this.w_bOK.Enabled = this.w_lbValues.SelectedIndex >= 0;
      this.w_bOK.Text = "OK";
      this.w_bOK.DialogResult = DialogResult.OK;
      this.w_bOK.Enabled = values.Length > 0;
      this.w_bOK.SetBounds(194, 225, 75, 25);
      Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
      cancel.SetBounds(275, 225, 75, 25);
      this.Controls.AddRange(new Control[] { this.w_lbInstruction, this.w_lbValues, this.w_bOK, cancel });
      this.AcceptButton = this.w_bOK;
      this.CancelButton = cancel;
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

    public string SelectedValue
    {
      get => this.w_lbValues.SelectedItem as string;

      set => this.w_lbValues.SelectedItem = value;
    }
  }
}
