namespace ZENMEREX.PatchInstaller
{
  partial class ModalMessageBox
  {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.PictureBox iconPictureBox;
    private System.Windows.Forms.Button okButton;
    private System.Windows.Forms.Label messageLabel;

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.iconPictureBox = new System.Windows.Forms.PictureBox();
      this.okButton = new System.Windows.Forms.Button();
      this.messageLabel = new System.Windows.Forms.Label();
      ((System.ComponentModel.ISupportInitialize)(this.iconPictureBox)).BeginInit();
      this.SuspendLayout();
      // 
      // iconPictureBox
      // 
      this.iconPictureBox.ImeMode = System.Windows.Forms.ImeMode.NoControl;
      this.iconPictureBox.Location = new System.Drawing.Point(12, 10);
      this.iconPictureBox.Margin = new System.Windows.Forms.Padding(3, 1, 3, 3);
      this.iconPictureBox.Name = "iconPictureBox";
      this.iconPictureBox.Size = new System.Drawing.Size(53, 42);
      this.iconPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
      this.iconPictureBox.TabIndex = 5;
      this.iconPictureBox.TabStop = false;
      // 
      // okButton
      // 
      this.okButton.Location = new System.Drawing.Point(141, 73);
      this.okButton.Name = "okButton";
      this.okButton.Size = new System.Drawing.Size(75, 23);
      this.okButton.TabIndex = 6;
      this.okButton.Text = "OK";
      this.okButton.UseVisualStyleBackColor = true;
      this.okButton.Click += new System.EventHandler(this.okButton_Click);
      // 
      // messageLabel
      // 
      this.messageLabel.Location = new System.Drawing.Point(84, 20);
      this.messageLabel.Name = "messageLabel";
      this.messageLabel.Size = new System.Drawing.Size(239, 50);
      this.messageLabel.TabIndex = 7;
      this.messageLabel.Text = "messageLabel";
      // 
      // ModalMessageBox
      // 
      this.AcceptButton = this.okButton;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(335, 108);
      this.Controls.Add(this.messageLabel);
      this.Controls.Add(this.okButton);
      this.Controls.Add(this.iconPictureBox);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "ModalMessageBox";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "ZENMEREX Service Pack Installer";
      this.TopMost = true;
      ((System.ComponentModel.ISupportInitialize)(this.iconPictureBox)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
  }
}
