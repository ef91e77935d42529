namespace Brabefen.UI.Metabase.Widgets
{
	internal partial class AutoCompleteSuggestionDialog
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.Panel w_pSuggestionList;
		private System.Windows.Forms.ToolTip w_labelToolTip;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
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
			this.components = new System.ComponentModel.Container();
			this.w_pSuggestionList = new System.Windows.Forms.Panel();
			this.w_labelToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.SuspendLayout();
			// 
			// w_pSuggestionList
			// 
			this.w_pSuggestionList.AutoScroll = true;
			this.w_pSuggestionList.BackColor = System.Drawing.SystemColors.Window;
			this.w_pSuggestionList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.w_pSuggestionList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.w_pSuggestionList.Location = new System.Drawing.Point(0, 0);
			this.w_pSuggestionList.Name = "w_pSuggestionList";
			this.w_pSuggestionList.Size = new System.Drawing.Size(303, 106);
			this.w_pSuggestionList.TabIndex = 1;
			// 
			// w_labelToolTip
			// 
			this.w_labelToolTip.AutoPopDelay = 5000;
			this.w_labelToolTip.InitialDelay = 0;
			this.w_labelToolTip.ReshowDelay = 100;
			this.w_labelToolTip.ShowAlways = true;
			this.w_labelToolTip.UseAnimation = false;
			this.w_labelToolTip.UseFading = false;
			// 
			// AutoCompleteSuggestionDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.CausesValidation = false;
			this.ClientSize = new System.Drawing.Size(303, 106);
			this.ControlBox = false;
			this.Controls.Add(this.w_pSuggestionList);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AutoCompleteSuggestionDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.ResumeLayout(false);

		}

		#endregion
	}
}
