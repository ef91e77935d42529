namespace Web_Tester.Utilities
{
  using System.Windows.Forms;

  public partial class ValueGetterDialog
  {
    private System.ComponentModel.IContainer components;

    private System.Windows.Forms.Label w_lbInstruction;
    private System.Windows.Forms.TextBox w_tbValue;
    private System.Windows.Forms.Button w_bCancel;
    private System.Windows.Forms.Button w_bOkay;


    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.w_lbInstruction = new System.Windows.Forms.Label();
      this.w_tbValue = new System.Windows.Forms.TextBox();
      this.w_bCancel = new System.Windows.Forms.Button();
      this.w_bOkay = new System.Windows.Forms.Button();
      this.SuspendLayout();

      this.w_lbInstruction.Anchor = ((AnchorStyles.Top | AnchorStyles.Left)
        | AnchorStyles.Right);
      this.w_lbInstruction.Location = new System.Drawing.Point(12, 9);
      this.w_lbInstruction.Name = "w_lbInstruction";
      this.w_lbInstruction.Size = new System.Drawing.Size(260, 23);
      this.w_lbInstruction.TabIndex = 0;
      this.w_lbInstruction.Text = "Instruction";
      this.w_lbInstruction.TextAlign
        = System.Drawing.ContentAlignment.MiddleLeft;

      this.w_tbValue.Anchor = ((AnchorStyles.Top | AnchorStyles.Left)
        | AnchorStyles.Right);
      this.w_tbValue.Location = new System.Drawing.Point(12, 35);
      this.w_tbValue.Name = "w_tbValue";
      this.w_tbValue.Size = new System.Drawing.Size(260, 20);
      this.w_tbValue.TabIndex = 1;

      this.w_bCancel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
      this.w_bCancel.Location = new System.Drawing.Point(197, 61);
      this.w_bCancel.Name = "w_bCancel";
      this.w_bCancel.Size = new System.Drawing.Size(75, 23);
      this.w_bCancel.TabIndex = 3;
      this.w_bCancel.Text = "Cancel";
      this.w_bCancel.UseVisualStyleBackColor = true;

      this.w_bOkay.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
      this.w_bOkay.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.w_bOkay.Location = new System.Drawing.Point(116, 61);
      this.w_bOkay.Name = "w_bOkay";
      this.w_bOkay.Size = new System.Drawing.Size(75, 23);
      this.w_bOkay.TabIndex = 4;
      this.w_bOkay.Text = "OK";
      this.w_bOkay.UseVisualStyleBackColor = true;

      this.AcceptButton = this.w_bOkay;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.w_bCancel;
      this.ClientSize = new System.Drawing.Size(284, 96);
      this.Controls.Add(this.w_bOkay);
      this.Controls.Add(this.w_bCancel);
      this.Controls.Add(this.w_tbValue);
      this.Controls.Add(this.w_lbInstruction);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
      this.Name = "ValueGetterDialog";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Title";
      this.ResumeLayout(false);
      this.PerformLayout();
    }
    #endregion
  }
}
