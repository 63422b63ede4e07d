/*
 * Shows the final outcome in a fixed, top-most dialog: the constructor only stores the text, title
 * and success flag, and OnLoad applies them once the designer's controls exist, choosing an
 * information or error icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZENMEREX.PatchInstaller
{
  public partial class ModalMessageBox : Form
  {
    // Cached values
    private string myMessage = string.Empty;
    private string myTitle = string.Empty;
    private bool mySuccess;

    public ModalMessageBox(string aMessage, string aTitle, bool aSuccess)
    {
      InitializeComponent();
      myMessage = aMessage;
      myTitle = aTitle;
      mySuccess = aSuccess;
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      // Skipped in the designer, which has no real values to show.
      if (!DesignMode)
      {
        iconPictureBox.Image = (mySuccess) ? SystemIcons.Information.ToBitmap() : SystemIcons.Error.ToBitmap();
        messageLabel.Text = myMessage;
        Text = myTitle;
      }
    }

    private void okButton_Click(object sender, EventArgs e)
    {
      DialogResult = DialogResult.OK;
      this.Close();
    }
  }
}
