/*
 * Asks for a licence: the licence that the renderer checks names the server machine and its
 * operating system's serial number, so the request written here holds both, read through WMI,
 * beside the server name the user gives.
 */
using System;
using System.IO;
using System.Management;
using System.Windows.Forms;
using System.Xml;

namespace GalleVel.Extensions.Installer
{
  /// <summary>
  /// Request writes the file and closes the dialog with OK. Cancel closes it with Cancel through
  /// btCancel's DialogResult, and Escape does the same through CancelButton.
  /// </summary>
  public class LicensingDialog : System.Windows.Forms.Form
  {
    #region Controls

    private System.Windows.Forms.Label lblServerMachineName;
    /// <summary>
    /// Public so that a caller can fill in or read the name. Its trimmed text is written as the
    /// Server attribute.
    /// </summary>
    public System.Windows.Forms.TextBox txtServerMachineName;
    private System.Windows.Forms.Button btRequest;
    private System.Windows.Forms.Button btCancel;
    #endregion

    #region Fields

    /// <summary>
    /// This machine is queried over WMI, and its name goes into the Name attribute and the file
    /// name. It starts as the local machine name, and a caller may change it before Request is
    /// pressed.
    /// </summary>
    public string strServerNetBIOSName = Environment.MachineName;

    #endregion

    #region Constructors

    public LicensingDialog()
    {
      InitializeComponent();
    }

    #endregion

    #region  Windows Form Designer generated code

    private void InitializeComponent()
    {
      this.lblServerMachineName = new System.Windows.Forms.Label();
      this.txtServerMachineName = new System.Windows.Forms.TextBox();
      this.btRequest = new System.Windows.Forms.Button();
      this.btCancel = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // lblServerMachineName
      // 
      this.lblServerMachineName.AutoSize = true;
      this.lblServerMachineName.Location = new System.Drawing.Point(12, 15);
      this.lblServerMachineName.Name = "lblServerMachineName";
      this.lblServerMachineName.Size = new System.Drawing.Size(70, 14);
      this.lblServerMachineName.TabIndex = 0;
      this.lblServerMachineName.Text = "Server Name:";
      // 
      // txtServerMachineName
      // 
      this.txtServerMachineName.Location = new System.Drawing.Point(100, 12);
      this.txtServerMachineName.Name = "txtServerMachineName";
      this.txtServerMachineName.Size = new System.Drawing.Size(262, 20);
      this.txtServerMachineName.TabIndex = 1;
      // 
      // btRequest
      // 
      this.btRequest.Location = new System.Drawing.Point(206, 45);
      this.btRequest.Name = "btRequest";
      this.btRequest.Size = new System.Drawing.Size(75, 23);
      this.btRequest.TabIndex = 2;
      this.btRequest.Text = "Request";
      this.btRequest.UseVisualStyleBackColor = true;
      this.btRequest.Click += new System.EventHandler(this.btRequest_Click);
      // 
      // btCancel
      // 
      this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btCancel.Location = new System.Drawing.Point(287, 45);
      this.btCancel.Name = "btCancel";
      this.btCancel.Size = new System.Drawing.Size(75, 23);
      this.btCancel.TabIndex = 3;
      this.btCancel.Text = "Cancel";
      this.btCancel.UseVisualStyleBackColor = true;
      // 
      // LicensingDialog
      // 
      this.AcceptButton = this.btRequest;
      this.CancelButton = this.btCancel;
      this.ClientSize = new System.Drawing.Size(374, 80);
      this.Controls.Add(this.lblServerMachineName);
      this.Controls.Add(this.txtServerMachineName);
      this.Controls.Add(this.btRequest);
      this.Controls.Add(this.btCancel);
      this.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "LicensingDialog";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Request License";
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Writes the licence request beside the user's documents and says where.
    /// </summary>
    private void btRequest_Click(object sender, EventArgs e)
    {
      // A blank or whitespace-only name stops here and leaves the dialog open.
      if (txtServerMachineName.Text.Trim().Length == 0)
      {
        MessageBox.Show("Please, enter the server name.", "Server Name Required");
        return;
      }

      try
      {
        string serialNumber = "";
        // The scope path has the form \\machine\root\cimv2. A failed connection or query lands in
        // the catch below.
        ManagementScope Scope = new ManagementScope("\\\\" + strServerNetBIOSName + "\\root\\cimv2");
        Scope.Connect();
        ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Scope, new ObjectQuery("SELECT SerialNumber FROM Win32_OperatingSystem"));
        // Only the first Win32_OperatingSystem object is read. If none comes back, SN is written
        // as an empty string.
        foreach (ManagementObject WmiObject in Searcher.Get())
        {
          serialNumber = (string)WmiObject["SerialNumber"];
          break;
        }

        XmlDocument doc = new XmlDocument();
        XmlElement request = doc.CreateElement("LicenseRequest");
        doc.AppendChild(request);
        XmlElement extension = doc.CreateElement("XamlSSRSExtension");
        extension.SetAttribute("Server", txtServerMachineName.Text.Trim());
        extension.SetAttribute("Name", strServerNetBIOSName);
        extension.SetAttribute("SN", serialNumber);
        request.AppendChild(extension);

        // For example, machine SRV01 gives My Documents\SRV01_license_request.xml. An existing
        // file with that name is overwritten.
        string requestPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), strServerNetBIOSName + "_license_request.xml");
        doc.Save(requestPath);
        MessageBox.Show("The license request has been written to: " + requestPath, "License Request");
        this.DialogResult = DialogResult.OK;
        this.Close();
      }
      catch (Exception ex)
      {
        // Only the message is shown, and the dialog stays open so the user can retry or cancel.
        MessageBox.Show(ex.Message);
      }
    }

    #endregion
  }
}
