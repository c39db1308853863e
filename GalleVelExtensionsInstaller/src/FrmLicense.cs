/*
 * Shows a licence file; the caller navigates the browser to it and sets the title.
 */
namespace GalleVel.Extensions.Installer
{
  /// <summary>
  /// A window whose only content is one browser docked to fill the 600 by 450 client area, which
  /// callers reach through the public webBrowser field.
  /// </summary>
  public class FrmLicense : System.Windows.Forms.Form
  {
    public System.Windows.Forms.WebBrowser webBrowser;

    public FrmLicense()
    {
      InitializeComponent();
    }

    #region  Windows Form Designer generated code

    private void InitializeComponent()
    {
      this.webBrowser = new System.Windows.Forms.WebBrowser();
      this.SuspendLayout();
      // 
      // webBrowser
      // 
      this.webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
      this.webBrowser.Location = new System.Drawing.Point(0, 0);
      this.webBrowser.Name = "webBrowser";
      this.webBrowser.Size = new System.Drawing.Size(600, 450);
      this.webBrowser.TabIndex = 0;
      // 
      // FrmLicense
      // 
      this.ClientSize = new System.Drawing.Size(600, 450);
      this.Controls.Add(this.webBrowser);
      this.Name = "FrmLicense";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "License";
      this.ResumeLayout(false);

    }

    #endregion
  }
}
