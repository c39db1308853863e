/*
 * Lists the Reporting Services instances registered on the local machine and lets the user install
 * or remove add-on extensions for each one, view or request a license, and restart the matching
 * Windows services. On load, LoadExtensions reads each instance's setup values from the registry
 * and passes them to AddExtension. When a 32-bit process runs on a 64-bit OS, it also reads the
 * 64-bit registry view. AddExtension creates one SsrsExtension for each extension whose assemblies
 * sit next to the executable, and the shared ssrsExtensions list is then bound, one row per entry,
 * to the checkbox list view. Apply compares each row's check state with its installed state, calls
 * InstallerHelper and then reloads the list, while Restart Services and View License query the
 * local machine through WMI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

using Microsoft.Win32;

using GalleVel.Extensions.Installer.Properties;
using System.Management;
using System.Xml;
using System.Diagnostics;
using System.Threading;


namespace GalleVel.Extensions.Installer
{
  /// <summary>
  /// Main window of the installer; every action works on the SsrsExtensionListViewItem rows built
  /// by LoadExtensions, so handlers reach each extension through item.ssrsExtension.
  /// </summary>
  public class MainForm : System.Windows.Forms.Form
  {
    #region Controls

    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.ListView listView1;
    private System.Windows.Forms.ColumnHeader nameColumnHeader;
    private System.Windows.Forms.Button btClose;
    private System.Windows.Forms.Button btInstall;
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.ColumnHeader sqlPathColumnHeader;
    private System.Windows.Forms.ColumnHeader statusColumnHeader;
    private System.Windows.Forms.Button btRequestLicense;
    private System.Windows.Forms.Button btViewLicense;
    private System.Windows.Forms.Button btRestartServices;
    private System.Windows.Forms.SplitContainer splitContainer1;
    public System.Windows.Forms.SplitContainer splitContainer2;
    private System.Windows.Forms.ColumnHeader versionColumnHeader;
    #endregion

    #region Registry Keys

    /// <summary>
    /// Root of the SQL Server registry tree under HKEY_LOCAL_MACHINE; the other key names are
    /// relative to it.
    /// </summary>
    private readonly string MSqlMainKey = "Software\\Microsoft\\Microsoft SQL Server";
    /// <summary>
    /// Key whose value names are Reporting Services instance names and whose string data is the
    /// subkey name, under the root, that holds that instance's settings.
    /// </summary>
    private readonly string MSqlNamesKey = "Instance Names\\RS";
    private readonly string MSqlRsProductValueKey = "ProductCode";
    /// <summary>
    /// Subkey under each instance key that holds the Version, SQLPath and ProductCode values read
    /// during loading.
    /// </summary>
    private readonly string MSqlRsSetupKey = "Setup";
    private readonly string MSqlRsSQLPathValueKey = "SQLPath";
    private readonly string MSqlRsVersionValueKey = "Version";

    #endregion

    #region Fields

    /// <summary>
    /// Folder of the running executable, set in the constructor; AddExtension looks for extension
    /// assemblies here and InstallerHelper is built with it.
    /// </summary>
    private string workingDirectory = "";
    /// <summary>
    /// Rebuilt by every LoadExtensions call; one instance can contribute several entries, one per
    /// extension type found, so the list view may show the same instance name on several rows.
    /// </summary>
    private List<SsrsExtension> ssrsExtensions = new List<SsrsExtension>();

    #endregion

    #region Constructors

    public MainForm()
    {
      // 
      // Required for Windows Form Designer support
      // 
      InitializeComponent();
      // Resolving against the executable's folder rather than the current directory keeps assembly
      // lookups working when the installer is started from another location.
      this.workingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Adds the extension
    /// </summary>
    private void AddExtension(string instanceName ,string instanceKey, string versionKey, string sqlPath, string productName)
    {
      // The version string decides which extensions are offered, and new Version throws on a
      // malformed string, which the callers in LoadExtensions catch. For example, "10.50.1600.1"
      // gives Major 10 and Minor 50 and takes the minor-50-or-higher branch below, while
      // "9.00.1399.06" gives Major 9 and Minor 0 and takes the final else branch.
      Version version = new Version(versionKey);

      // SQL Server 2000
      if (version.Major < 9)
      {
        // A major version below 9 is offered only the XAML renderer with the 2005 assembly name,
        // and only when that file is in the working directory.
        string ExtensionLocation2005 = Path.Combine(this.workingDirectory, InstallerHelper.TelvilioRenderingAssembly2005);
        if (File.Exists(ExtensionLocation2005))
        {
          SsrsExtension ssrsExtension = new SsrsExtension
          {
            InstanceName = instanceName,
            InstanceKey = instanceKey,
            ProductName = productName,
            SqlPath = sqlPath,
            Version = version,
            ExtensionType = SsrsExtensionType.XamlRenderingExtension,
            ExtensionNodePath = "Extensions/Render"
          };
          // Maps the extension name to its type name, given as the class and the assembly
          // separated by a comma.
          ssrsExtension.ExtensionTypeNames.Add("XAML", "GalleVel.XamlRendering.XamlRenderer,GalleVel.XamlRendering");
          ssrsExtension.RequiredFiles.Add(InstallerHelper.TelvilioRenderingAssembly2005, true);

          // Each entry is passed to InstallerHelper.CheckInstallation before it is stored; its
          // IsExtensionInstalled value later sets the initial check box of its row.
          InstallerHelper.CheckInstallation(ssrsExtension);
          ssrsExtensions.Add(ssrsExtension);
        }

      
      }
      // SQL Server 2005 or later
      else
      {
        // Data Extension
        string ExtensionLocation = Path.Combine(this.workingDirectory, InstallerHelper.TelvilioDataExtensionAssembly);
        // For Major 9 and above, the data extension is offered whenever its assembly exists; it
        // carries three type names in one entry, so all three share one list row.
        if (File.Exists(ExtensionLocation))
        {
          SsrsExtension ssrsExtension = new SsrsExtension
          {
            InstanceName = instanceName,
            InstanceKey = instanceKey,
            ProductName = productName,
            SqlPath = sqlPath,
            Version = version,
            ExtensionType = SsrsExtensionType.DataExtension,
            ExtensionNodePath = "Extensions/Data"
          };
          ssrsExtension.ExtensionTypeNames.Add("ESSOLEDB", "GalleVel.DataExtension.OleDbConnectionWrapper,GalleVel.DataExtension");
          ssrsExtension.ExtensionTypeNames.Add("ESSAS", "GalleVel.DataExtension.SsasConnection,GalleVel.DataExtension");
          ssrsExtension.ExtensionTypeNames.Add("ESSSQL", "GalleVel.DataExtension.SqlConnectionWrapper,GalleVel.DataExtension");
          ssrsExtension.RequiredFiles.Add(InstallerHelper.TelvilioDataExtensionAssembly, true);

          InstallerHelper.CheckInstallation(ssrsExtension);
          ssrsExtensions.Add(ssrsExtension);
        }

        // Security Extension
        ExtensionLocation = Path.Combine(this.workingDirectory, InstallerHelper.TelvilioSecurityAssembly);
        // The security extension is checked independently of the data extension, so an instance
        // may get either, both or neither.
        if (File.Exists(ExtensionLocation))
        {
          SsrsExtension ssrsExtension = new SsrsExtension
          {
            InstanceName = instanceName,
            InstanceKey = instanceKey,
            ProductName = productName,
            SqlPath = sqlPath,
            Version = version,
            ExtensionType = SsrsExtensionType.SecurityExtension,
            ExtensionNodePath = "Extensions/Security"
          };
          ssrsExtension.ExtensionTypeNames.Add("Forms", "GalleVel.Security.AuthorizationExtension,GalleVel.Security");
          ssrsExtension.RequiredFiles.Add(InstallerHelper.TelvilioSecurityAssembly, true);

          InstallerHelper.CheckInstallation(ssrsExtension);
          ssrsExtensions.Add(ssrsExtension);
        }

        // Minor 50 or higher selects the R2-specific rendering assemblies; any other minor version
        // falls to the else branch, so "11.0.2100.60" (Minor 0) is treated like "9.00.1399.06"
        // here.
        if (version.Minor >= 50)
        {
          // Xaml2 Rendering Extension
          string Telvilio2ExtensionLocation = Path.Combine(this.workingDirectory, InstallerHelper.Telvilio2RenderingAssembly2008);
          string Telvilio2XaypLocation = Path.Combine(this.workingDirectory, InstallerHelper.Telvilio2RenderingExtensionLinkAssembly);
          string Telvilio2ExtensionLocation2008R2 = Path.Combine(this.workingDirectory, InstallerHelper.Telvilio2RenderingAssembly2008R2);

          // The second-generation renderer is offered only when all three files exist; the third
          // file is added to RequiredFiles with false rather than true.
          if (File.Exists(Telvilio2ExtensionLocation)
            && File.Exists(Telvilio2XaypLocation)
            && File.Exists(Telvilio2ExtensionLocation2008R2))
          {
            SsrsExtension ssrsExtension = new SsrsExtension
            {
              InstanceName = instanceName,
              InstanceKey = instanceKey,
              ProductName = productName,
              SqlPath = sqlPath,
              Version = version,
              ExtensionType = SsrsExtensionType.Xaml2RenderingExtension,
              ExtensionNodePath = "Extensions/Render"
            };
            // The second-generation and first-generation renderers can both be added for the same
            // instance; they register under different names, XAML and XAML2.
            ssrsExtension.ExtensionTypeNames.Add("XAML", "PerpetuumSoft.ReportingServices.XamlRendering.XamlRenderer,PerpetuumSoft.ReportingServices.XamlRendering");
            ssrsExtension.RequiredFiles.Add(InstallerHelper.Telvilio2RenderingAssembly2008, true);
            ssrsExtension.RequiredFiles.Add(InstallerHelper.Telvilio2RenderingAssembly2008R2, true);
            ssrsExtension.RequiredFiles.Add(InstallerHelper.Telvilio2RenderingExtensionLinkAssembly, false);

            InstallerHelper.CheckInstallation(ssrsExtension);
            ssrsExtensions.Add(ssrsExtension);
          }

          // Xaml Rendering Extension
          ExtensionLocation = Path.Combine(this.workingDirectory, InstallerHelper.TelvilioRenderingAssembly2008R2);
          // The first-generation renderer in this branch uses the R2 assembly and the R2 suffix in
          // its type name.
          if (File.Exists(ExtensionLocation))
          {
            SsrsExtension ssrsExtension = new SsrsExtension
            {
              InstanceName = instanceName,
              InstanceKey = instanceKey,
              ProductName = productName,
              SqlPath = sqlPath,
              Version = version,
              ExtensionType = SsrsExtensionType.XamlRenderingExtension,
              ExtensionNodePath = "Extensions/Render"
            };
            ssrsExtension.ExtensionTypeNames.Add("XAML2", "GalleVel.XamlRendering.XamlRenderer,GalleVel.XamlRendering.2008R2");
            ssrsExtension.RequiredFiles.Add(InstallerHelper.TelvilioRenderingAssembly2008R2, true);

            InstallerHelper.CheckInstallation(ssrsExtension);
            ssrsExtensions.Add(ssrsExtension);
          }
        }
        else
        {
          // Xaml2 Rendering Extension
          string Telvilio2ExtensionLocation = Path.Combine(this.workingDirectory, InstallerHelper.Telvilio2RenderingAssembly2008);
          string Telvilio2XaypLocation = Path.Combine(this.workingDirectory, InstallerHelper.Telvilio2RenderingExtensionLinkAssembly);

          // Outside the R2 branch, the second-generation renderer needs only these two files.
          if (File.Exists(Telvilio2ExtensionLocation)
            && File.Exists(Telvilio2XaypLocation))
          {
            SsrsExtension ssrsExtension = new SsrsExtension
            {
              InstanceName = instanceName,
              InstanceKey = instanceKey,
              ProductName = productName,
              SqlPath = sqlPath,
              Version = version,
              ExtensionType = SsrsExtensionType.Xaml2RenderingExtension,
              ExtensionNodePath = "Extensions/Render"
            };
            ssrsExtension.ExtensionTypeNames.Add("XAML", "PerpetuumSoft.ReportingServices.XamlRendering.XamlRenderer,PerpetuumSoft.ReportingServices.XamlRendering");
            ssrsExtension.RequiredFiles.Add(InstallerHelper.Telvilio2RenderingAssembly2008, true);
            ssrsExtension.RequiredFiles.Add(InstallerHelper.Telvilio2RenderingExtensionLinkAssembly, false);

            InstallerHelper.CheckInstallation(ssrsExtension);
            ssrsExtensions.Add(ssrsExtension);
          }

          // Xaml Rendering Extension
          ExtensionLocation = Path.Combine(this.workingDirectory, InstallerHelper.TelvilioRenderingAssembly2008);
          // The first-generation renderer here uses the non-R2 assembly and type name.
          if (File.Exists(ExtensionLocation))
          {
            SsrsExtension ssrsExtension = new SsrsExtension
            {
              InstanceName = instanceName,
              InstanceKey = instanceKey,
              ProductName = productName,
              SqlPath = sqlPath,
              Version = version,
              ExtensionType = SsrsExtensionType.XamlRenderingExtension,
              ExtensionNodePath = "Extensions/Render"
            };
            ssrsExtension.ExtensionTypeNames.Add("XAML2", "GalleVel.XamlRendering.XamlRenderer,GalleVel.XamlRendering.2008");
            ssrsExtension.RequiredFiles.Add(InstallerHelper.TelvilioRenderingAssembly2008, true);

            InstallerHelper.CheckInstallation(ssrsExtension);
            ssrsExtensions.Add(ssrsExtension);
          }
        }
      }
    }

    #endregion

    #region  Windows Form Designer generated code

    /// <summary>
    /// Releases the designer components, when any were created, before the base form disposes its
    /// own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Layout: a fixed 45-pixel top panel holds the five buttons, and below it a fixed 20-pixel
    /// panel holds the instruction label above the checkbox list. The list's four columns match, in
    /// order, the text and subitems that LoadExtensions adds, and Request License starts disabled
    /// until a row is selected.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
      this.btInstall = new System.Windows.Forms.Button();
      this.btClose = new System.Windows.Forms.Button();
      this.label1 = new System.Windows.Forms.Label();
      this.listView1 = new System.Windows.Forms.ListView();
      this.nameColumnHeader = new System.Windows.Forms.ColumnHeader();
      this.statusColumnHeader = new System.Windows.Forms.ColumnHeader();
      this.versionColumnHeader = new System.Windows.Forms.ColumnHeader();
      this.sqlPathColumnHeader = new System.Windows.Forms.ColumnHeader();
      this.btRequestLicense = new System.Windows.Forms.Button();
      this.btViewLicense = new System.Windows.Forms.Button();
      this.btRestartServices = new System.Windows.Forms.Button();
      this.splitContainer1 = new System.Windows.Forms.SplitContainer();
      this.splitContainer2 = new System.Windows.Forms.SplitContainer();
      this.splitContainer1.Panel1.SuspendLayout();
      this.splitContainer1.Panel2.SuspendLayout();
      this.splitContainer1.SuspendLayout();
      this.splitContainer2.Panel1.SuspendLayout();
      this.splitContainer2.Panel2.SuspendLayout();
      this.splitContainer2.SuspendLayout();
      this.SuspendLayout();
      // 
      // btInstall
      // 
      this.btInstall.Location = new System.Drawing.Point(481, 12);
      this.btInstall.Name = "btInstall";
      this.btInstall.Size = new System.Drawing.Size(71, 23);
      this.btInstall.TabIndex = 5;
      this.btInstall.Text = "Apply";
      this.btInstall.UseVisualStyleBackColor = true;
      this.btInstall.Click += new System.EventHandler(this.btInstall_Click);
      // 
      // btClose
      // 
      this.btClose.Location = new System.Drawing.Point(400, 12);
      this.btClose.Name = "btClose";
      this.btClose.Size = new System.Drawing.Size(75, 23);
      this.btClose.TabIndex = 4;
      this.btClose.Text = "Close";
      this.btClose.UseVisualStyleBackColor = true;
      this.btClose.Click += new System.EventHandler(this.btExit_Click);
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(3, 0);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(557, 14);
      this.label1.TabIndex = 3;
      this.label1.Text = "Please, select the Reporting Service instances to install or uninstall the XAML r" +
          "endering extension and click \'Apply\'";
      // 
      // listView1
      // 
      this.listView1.CheckBoxes = true;
      this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.nameColumnHeader,
            this.statusColumnHeader,
            this.versionColumnHeader,
            this.sqlPathColumnHeader});
      this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.listView1.Location = new System.Drawing.Point(0, 0);
      this.listView1.Name = "listView1";
      this.listView1.Size = new System.Drawing.Size(750, 310);
      this.listView1.TabIndex = 0;
      this.listView1.UseCompatibleStateImageBehavior = false;
      this.listView1.View = System.Windows.Forms.View.Details;
      this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
      // 
      // nameColumnHeader
      // 
      this.nameColumnHeader.Text = "SSRS Instance";
      this.nameColumnHeader.Width = 193;
      // 
      // statusColumnHeader
      // 
      this.statusColumnHeader.Text = "Extension Installed";
      this.statusColumnHeader.Width = 122;
      // 
      // versionColumnHeader
      // 
      this.versionColumnHeader.Text = "Version";
      this.versionColumnHeader.Width = 87;
      // 
      // sqlPathColumnHeader
      // 
      this.sqlPathColumnHeader.Text = "Installation Path";
      this.sqlPathColumnHeader.Width = 344;
      // 
      // btRequestLicense
      // 
      this.btRequestLicense.Enabled = false;
      this.btRequestLicense.Location = new System.Drawing.Point(142, 12);
      this.btRequestLicense.Name = "btRequestLicense";
      this.btRequestLicense.Size = new System.Drawing.Size(123, 23);
      this.btRequestLicense.TabIndex = 2;
      this.btRequestLicense.Text = "Request License";
      this.btRequestLicense.UseVisualStyleBackColor = true;
      this.btRequestLicense.Click += new System.EventHandler(this.btRequestLicense_Click);
      // 
      // btViewLicense
      // 
      this.btViewLicense.Location = new System.Drawing.Point(13, 12);
      this.btViewLicense.Name = "btViewLicense";
      this.btViewLicense.Size = new System.Drawing.Size(123, 23);
      this.btViewLicense.TabIndex = 1;
      this.btViewLicense.Text = "View License";
      this.btViewLicense.UseVisualStyleBackColor = true;
      this.btViewLicense.Click += new System.EventHandler(this.btViewLicense_Click);
      // 
      // btRestartServices
      // 
      this.btRestartServices.Location = new System.Drawing.Point(271, 12);
      this.btRestartServices.Name = "btRestartServices";
      this.btRestartServices.Size = new System.Drawing.Size(123, 23);
      this.btRestartServices.TabIndex = 3;
      this.btRestartServices.Text = "Restart Services";
      this.btRestartServices.UseVisualStyleBackColor = true;
      this.btRestartServices.Click += new System.EventHandler(this.btRestartServices_Click);
      // 
      // splitContainer1
      // 
      this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
      this.splitContainer1.IsSplitterFixed = true;
      this.splitContainer1.Location = new System.Drawing.Point(0, 0);
      this.splitContainer1.Name = "splitContainer1";
      this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
      // 
      // splitContainer1.Panel1
      // 
      this.splitContainer1.Panel1.Controls.Add(this.btViewLicense);
      this.splitContainer1.Panel1.Controls.Add(this.btRestartServices);
      this.splitContainer1.Panel1.Controls.Add(this.btInstall);
      this.splitContainer1.Panel1.Controls.Add(this.btClose);
      this.splitContainer1.Panel1.Controls.Add(this.btRequestLicense);
      // 
      // splitContainer1.Panel2
      // 
      this.splitContainer1.Panel2.Controls.Add(this.splitContainer2);
      this.splitContainer1.Size = new System.Drawing.Size(750, 383);
      this.splitContainer1.SplitterDistance = 45;
      this.splitContainer1.TabIndex = 6;
      // 
      // splitContainer2
      // 
      this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
      this.splitContainer2.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
      this.splitContainer2.IsSplitterFixed = true;
      this.splitContainer2.Location = new System.Drawing.Point(0, 0);
      this.splitContainer2.Name = "splitContainer2";
      this.splitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
      // 
      // splitContainer2.Panel1
      // 
      this.splitContainer2.Panel1.Controls.Add(this.label1);
      this.splitContainer2.Panel1MinSize = 20;
      // 
      // splitContainer2.Panel2
      // 
      this.splitContainer2.Panel2.Controls.Add(this.listView1);
      this.splitContainer2.Size = new System.Drawing.Size(750, 334);
      this.splitContainer2.SplitterDistance = 20;
      this.splitContainer2.TabIndex = 0;
      this.splitContainer2.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.splitContainer2_SplitterMoved);
      // 
      // MainForm
      // 
      this.ClientSize = new System.Drawing.Size(750, 383);
      this.Controls.Add(this.splitContainer1);
      this.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Name = "MainForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "XAML Rendering Extension Installer";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
      this.Load += new System.EventHandler(this.MainForm_OnLoad);
      this.splitContainer1.Panel1.ResumeLayout(false);
      this.splitContainer1.Panel2.ResumeLayout(false);
      this.splitContainer1.ResumeLayout(false);
      this.splitContainer2.Panel1.ResumeLayout(false);
      this.splitContainer2.Panel1.PerformLayout();
      this.splitContainer2.Panel2.ResumeLayout(false);
      this.splitContainer2.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    #endregion

    #region Event Handlers

    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
    }

    /// <summary>
    /// Populates the list when the form loads, so the window opens showing the current installed
    /// state.
    /// </summary>
    private void MainForm_OnLoad(object sender, EventArgs e)
    {
      LoadExtensions();
    }

    /// <summary>
    /// Loads the extensions
    /// </summary>
    private void LoadExtensions()
    {
      try
      {
        // Clearing first makes repeated calls, such as the one after Apply, replace the entries
        // rather than add duplicates.
        this.ssrsExtensions.Clear();

        RegistryKey softkey = Registry.LocalMachine.OpenSubKey(MSqlMainKey);
        // A missing instance-names key leaves the native scan empty but still lets the 64-bit scan
        // below run.
        RegistryKey key = softkey.OpenSubKey(MSqlNamesKey);
        if (key != null)
        {
          foreach (string instanceName in key.GetValueNames())
          {
            //for each Reporting Services instance
            string instanceKey = key.GetValue(instanceName) as string;
            // Values with no string data are skipped because they give no subkey to open.
            if (string.IsNullOrEmpty(instanceKey))
              continue;

            RegistryKey rsSetupKeyOpened = softkey.OpenSubKey(instanceKey + "\\" + MSqlRsSetupKey);
            // Instances without a Setup subkey are skipped.
            if (rsSetupKeyOpened == null)
              continue;

            string version = rsSetupKeyOpened.GetValue(MSqlRsVersionValueKey) as string;
            // This cast throws if SQLPath is not a string; that exception reaches the outer catch
            // and ends the scan. A non-string Version becomes null through as and only skips this
            // instance.
            string sqlPath = (string)rsSetupKeyOpened.GetValue(MSqlRsSQLPathValueKey);
            string productName = GetProductName((string)rsSetupKeyOpened.GetValue(MSqlRsProductValueKey));
            rsSetupKeyOpened.Close();

            // GetProductName returns a fixed string, so only a missing version or path skips the
            // instance here.
            if (version == null || sqlPath == null || productName == null)
              continue;

            // Add an extension
            AddExtension(instanceName, instanceKey, version, sqlPath, productName);
          }
          key.Close();
        }
        softkey.Close();

        // Check 32 bit registry on 64 Bit OS
        bool systemIs64bit = CheckOSBitness.Is64BitOperatingSystem();
        // Windows redirects a 32-bit process on a 64-bit OS to the 32-bit registry view, so the
        // 64-bit view is read separately below to find 64-bit instances.
        bool appIs64bit = IntPtr.Size == 8;
        if (systemIs64bit && !appIs64bit)
        {
          string[] valueNames = RegistryWOW64From32.GetRegKey64ValueNames(RegHive.HKEY_LOCAL_MACHINE, MSqlMainKey + "\\" + MSqlNamesKey);
          if (valueNames != null)
          {
            for (int i = 0; i < valueNames.Length; i++)
            {
              // Each instance here has its own try, so one failing instance shows a message and
              // the loop moves on to the next.
              try
              {
                //for each Reporting Services instance
                string instanceName = valueNames[i];
                if (string.IsNullOrEmpty(instanceName))
                  continue;

                string instanceKey = RegistryWOW64From32.GetRegKey64Value(RegHive.HKEY_LOCAL_MACHINE, MSqlMainKey + "\\" + MSqlNamesKey, instanceName);
                if(string.IsNullOrEmpty(instanceKey))
                  continue;

                // Builds the same path the native scan opens, but as a full path from the hive,
                // because this helper takes a path rather than an open key.
                string keyPath = MSqlMainKey + "\\" + instanceKey + "\\" + MSqlRsSetupKey;
                string version = RegistryWOW64From32.GetRegKey64Value(RegHive.HKEY_LOCAL_MACHINE, keyPath, MSqlRsVersionValueKey);
                string sqlPath = RegistryWOW64From32.GetRegKey64Value(RegHive.HKEY_LOCAL_MACHINE, keyPath, MSqlRsSQLPathValueKey);
                string productName = GetProductName(RegistryWOW64From32.GetRegKey64Value(RegHive.HKEY_LOCAL_MACHINE, keyPath, MSqlRsProductValueKey));

                if (version == null || sqlPath == null || productName == null)
                  continue;

                // Add an extension
                AddExtension(instanceName, instanceKey, version, sqlPath, productName);
              }
              catch (Exception ex)
              {
                MessageBox.Show(ex.Message + (ex.StackTrace == null ? "" : "\n" + ex.StackTrace));
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Any failure in the scan shows a message and ends the scan, but the list is still rebuilt
        // below from the entries added before the failure.
        MessageBox.Show("Error: " + ex.Message + (ex.StackTrace == null ? "" : "\n" + ex.StackTrace));
      }

      // Clearing the rows here matches the cleared ssrsExtensions list, so no row outlives its
      // entry.
      listView1.Items.Clear();

      try
      {
        // BeginUpdate suspends redrawing while rows are added, and the finally block makes
        // EndUpdate run even if adding a row throws.
        listView1.BeginUpdate();

        foreach (SsrsExtension ssrsExtension in ssrsExtensions)
        {
          // The row keeps a reference to its SsrsExtension so the handlers can reach it; the
          // initial check shows whether the extension is installed, which Apply later compares
          // against.
          SsrsExtensionListViewItem item = new SsrsExtensionListViewItem
          {
            Text = ssrsExtension.InstanceName,
            Checked = ssrsExtension.IsExtensionInstalled,
            ssrsExtension = ssrsExtension
          };

          // Each column value is added in its own try, so a failing property leaves out only its
          // cell, and any later cells shift left into its column.
          try
          {
            ListViewItem.ListViewSubItem subItem = new ListViewItem.ListViewSubItem();
            subItem.Text = ssrsExtension.ExtensionDisplayName;
            item.SubItems.Add(subItem);
          }
          catch (Exception ex)
          {
            MessageBox.Show(ex.Message);
          }

          try
          {
            ListViewItem.ListViewSubItem subItem = new ListViewItem.ListViewSubItem();
            // Version is a parsed System.Version, so its text is normalised: "9.00.1399.06" shows
            // as "9.0.1399.6".
            subItem.Text = ssrsExtension.Version.ToString();
            item.SubItems.Add(subItem);
          }
          catch (Exception ex)
          {
            MessageBox.Show(ex.Message);
          }

          try
          {
            ListViewItem.ListViewSubItem subItem = new ListViewItem.ListViewSubItem();
            subItem.Text = ssrsExtension.SqlPath;
            item.SubItems.Add(subItem);
          }
          catch (Exception ex)
          {
            MessageBox.Show(ex.Message);
          }

          listView1.Items.Add(item);
        }
      }
      finally
      {
        listView1.EndUpdate();
      }
    }

    /// <summary>
    /// Gets the name of the product
    /// </summary>
    private string GetProductName(string value)
    {
      // Returns the same fixed name for every input, including null.
      return "Microsoft SQL Reporting Services";
    }

    /// <summary>
    /// Handles the Click event of the btExit control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    private void btExit_Click(object sender, EventArgs e)
    {
      // Setting DialogResult to OK before Close lets a caller that showed the form as a dialog
      // tell that it was closed through this button.
      this.DialogResult = DialogResult.OK;
      this.Close();
    }

    /// <summary>
    /// Handles the Click event of the btInstall control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    private void btInstall_Click(object sender, EventArgs e)
    {
      try
      {
        // Tracks whether any install or uninstall ran, so the reload and the success message
        // appear only when something changed.
        bool actionPerformed = false;
        InstallerHelper helper = new InstallerHelper(this.workingDirectory);

        foreach (SsrsExtensionListViewItem item in listView1.Items)
        {
          // A checked row means the extension should be present and an unchecked row means it
          // should be absent; rows already in the wanted state are left alone.
          if (item.Checked)
          {
            // Enable the extension
            if (!item.ssrsExtension.IsExtensionInstalled)
            {
              helper.Install(item.ssrsExtension);
              actionPerformed = true;
              // The check is set back to its previous state after acting; LoadExtensions below, or
              // in the catch block, then rebuilds every row from the refreshed installed state.
              item.Checked = false;
            }
          }
          else
          {
            // Disable the extension
            if (item.ssrsExtension.IsExtensionInstalled)
            {
              helper.Uninstall(item.ssrsExtension);
              actionPerformed = true;
              item.Checked = true;
            }
          }
        }

        // Reloading rebuilds the rows from a fresh registry scan and fresh CheckInstallation
        // calls, so the checks show what actually changed.
        if (actionPerformed)
        {
          this.LoadExtensions();

          MessageBox.Show("The Installation has successfully completed.\r\n\r\nYou need to restart SSRS to apply the changes.", "Changes Completed");
        }
      }
      catch (Exception ex)
      {
        // Rows are processed in list order and the first failure stops the loop, so earlier
        // changes may already be applied; reloading shows that partial state before the error
        // message.
        this.LoadExtensions();
        MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Handles the Click event of the btRequestLicense control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    private void btRequestLicense_Click(object sender, EventArgs e)
    {
      try
      {
        // Only the first selected row is used; if no row is selected, the user is asked to pick
        // one.
        if (listView1.SelectedItems == null || listView1.SelectedItems.Count == 0)
        {
          MessageBox.Show("Please, select an instance first.", "Instance Selection Required");
          return;
        }

        SsrsExtensionListViewItem item = listView1.SelectedItems[0] as SsrsExtensionListViewItem;
        if (item == null) return;

        Cursor.Current = Cursors.WaitCursor;

        LicensingDialog licensingDialog = new LicensingDialog();
        // The server name follows SQL Server naming: the default instance MSSQLSERVER, matched
        // case-insensitively, uses the bare machine name, while a named instance is appended after
        // a backslash, so machine HOST with instance REPORTS gives "HOST\REPORTS".
        licensingDialog.txtServerMachineName.Text = Environment.MachineName
          + (item.ssrsExtension.InstanceName.ToUpper() == "MSSQLSERVER" ? "" : "\\" + item.ssrsExtension.InstanceName);
        licensingDialog.strServerNetBIOSName = Environment.MachineName;

        licensingDialog.ShowDialog(this);

        Cursor.Current = Cursors.Default;
      }
      catch (Exception ex)
      {
        Cursor.Current = Cursors.Default;
        MessageBox.Show(ex.Message);
      }
      Cursor.Current = Cursors.Default;
    }

    /// <summary>
    /// Handles the Click event of the btViewLicense control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    private void btViewLicense_Click(object sender, EventArgs e)
    {
      try
      {
        if (listView1.SelectedItems == null || listView1.SelectedItems.Count == 0)
        {
          MessageBox.Show("Please, select an instance first.", "Instance Selection Required");
          return;
        }

        SsrsExtensionListViewItem item = listView1.SelectedItems[0] as SsrsExtensionListViewItem;
        if (item == null) return;
        
        string machineName = Environment.MachineName;

        // The machine name is replaced by the first CSName that WMI reports for the operating
        // system, when the query returns a row.
        ManagementScope Scope = new ManagementScope("\\\\" + machineName + "\\root\\cimv2");
        Scope.Connect();
        string myQueryString = "SELECT SerialNumber,CSName FROM Win32_OperatingSystem";
        ObjectQuery Query = new ObjectQuery(myQueryString);
        ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Scope, Query);
        ManagementObjectCollection Results = Searcher.Get();

        foreach (ManagementObject WmiObject in Results)
        {
          machineName = (string)WmiObject["CSName"];
          break;
        }

        // License files are searched for in the bin folder below InstallerHelper.RootFolder inside
        // the instance's installation path.
        string LicensePath = Path.Combine(item.ssrsExtension.SqlPath, InstallerHelper.RootFolder + "\\bin");
        if (Directory.Exists(LicensePath))
        {
          // Files are tried in the order Directory.GetFiles returns them; the first whose root has
          // a matching XamlSSRSExtension child is shown, and files that fail to load or parse are
          // skipped silently.
          foreach (string fileLocation in Directory.GetFiles(LicensePath, "*_license.xml"))
          {
            try
            {
              XmlDocument doc = new XmlDocument();
              doc.Load(fileLocation);
              // The machine name is placed inside single quotes in the XPath, so it must equal the
              // Name attribute exactly, including case.
              XmlElement ReportServerMachine = doc.DocumentElement.SelectSingleNode("XamlSSRSExtension[@Name='" + machineName + "']") as XmlElement;

              if (ReportServerMachine != null)
              {
                FrmLicense frmLicense = new FrmLicense();
                frmLicense.webBrowser.Navigate(fileLocation);
                frmLicense.Text = "License for Instance: " + item.ssrsExtension.InstanceName;
                frmLicense.ShowDialog(this);
                return;
              }
            }
            catch
            { }
          }

          // Reached only when no file in the folder matched this machine.
          MessageBox.Show("License File cannot be found in Directory: " + LicensePath, "Instance: " + item.ssrsExtension.InstanceName);
        }
        else
          MessageBox.Show("Directory cannot be found: " + LicensePath, "Invalid Path");
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    private void btRestartServices_Click(object sender, EventArgs e)
    {
      // Several rows can share one installation path, so the services for each path are restarted
      // only once.
      List<string> done = new List<string>();
      foreach (SsrsExtensionListViewItem item in listView1.Items)
      {
        if (done.Contains(item.ssrsExtension.SqlPath))
          continue;

        done.Add(item.ssrsExtension.SqlPath);
        // Each call shows its own result message, so one message appears for each distinct path.
        RestartService(item.ssrsExtension.SqlPath, item.ssrsExtension.Version.Major);
      }
    }

    private void RestartService(string servicePath, int version)
    {
      Cursor.Current = Cursors.WaitCursor;
      // Every Win32_Service on the local machine is listed and matched by its executable path.
      ManagementScope Scope = new ManagementScope("\\\\" + Environment.MachineName + "\\root\\cimv2");
      Scope.Connect();
      ObjectQuery Query = new ObjectQuery("Select * from Win32_Service");
      ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Scope, Query);
      ManagementObjectCollection collection = null;
      bool restarted = false;

      try
      {
        collection = Searcher.Get();

        foreach (ManagementObject WmiObject in collection)
        {
          // A service matches when its PathName contains the installation path, compared in lower
          // case, so any service run from inside that folder is restarted.
          if (Convert.ToString(WmiObject.Properties["PathName"].Value).ToLower().IndexOf(servicePath.ToLower()) >= 0)
          {
            try
            {
              // Stop failures are ignored so that a start is still attempted.
              WmiObject.InvokeMethod("StopService", null);
            }
            catch
            {
            }

            // A fixed ten-second pause gives the service time to stop before the start request.
            System.Threading.Thread.Sleep(10 * 1000);
            try
            {
              object r = WmiObject.InvokeMethod("StartService", null);
              // StartService returns 0 on success, so restarted becomes true if at least one
              // matching service started; non-zero codes raise no error and only leave the flag
              // unchanged.
              restarted |= Convert.ToUInt32(r) == 0;
            }
            catch (Exception ex)
            {
              Cursor.Current = Cursors.Default;
              MessageBox.Show(ex.Message);
              Cursor.Current = Cursors.WaitCursor;
            }
          }
          else if (version < 10 &&
              Convert.ToString(WmiObject.Properties["PathName"].Value).ToLower().IndexOf("inetinfo.exe") > 0)
          {
            // Below version 10, services whose path contains inetinfo.exe after its first
            // character are also restarted, with a one-second pause; a service already matched by
            // the installation path is not checked for this.
            try
            {
              WmiObject.InvokeMethod("StopService", null);
            }
            catch
            {
            }

            System.Threading.Thread.Sleep(1000);
            try
            {
              object r = WmiObject.InvokeMethod("StartService", null);
              restarted |= Convert.ToUInt32(r) == 0;
            }
            catch (Exception ex)
            {
              Cursor.Current = Cursors.Default;
              MessageBox.Show(ex.Message);
              Cursor.Current = Cursors.WaitCursor;
            }
          }
        }
        // One summary message per call; individual start failures have already been shown.
        MessageBox.Show(restarted ? "SSRS has been restarted." : "No SSRS service could be restarted.");
      }
      catch (Exception ex)
      {
        Cursor.Current = Cursors.Default;
        MessageBox.Show(ex.Message);
      }
      Cursor.Current = Cursors.Default;
    }

    private void splitContainer2_SplitterMoved(object sender, SplitterEventArgs e)
    {

    }

    private void listView1_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Request License is enabled only while a row is selected; its click handler checks the
      // selection again.
      btRequestLicense.Enabled = (listView1.SelectedIndices.Count > 0);
    }
    #endregion

  }
}
