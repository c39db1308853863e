/*
 * Drives the installer's MainForm against SSRS instances that SsrsSetup.Register records in the
 * local machine registry, each with its own temporary folder. RegisteredInstance creates one
 * uniquely named instance, and its Dispose removes the instance's registry values, its service key
 * and its folder. InstallerWindow shows the form with a private add-on folder that it injects
 * through reflection, and it polls for opened dialogs every 50 ms. It records each dialog as
 * "type|caption|text" and closes it unless OnDialog takes it over. Tests call the form's private
 * click handlers by reflection, then check files, rsreportserver.config, registry values and the
 * recorded dialogs. Test parallelization is off for the whole assembly because every test shares
 * the machine registry and the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using GalleVel.Extensions.Installer;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalleVel.Tests
{
    /// <summary>
    /// One SSRS instance registered through the installation stand-in, removed again afterwards.
    /// </summary>
    sealed class RegisteredInstance : IDisposable
    {
        /// <summary>
        /// Key is the subkey under SqlKey that registration returns; both the constructor and
        /// Dispose address the instance's settings through it.
        /// </summary>
        internal readonly string Name, Folder, Key;

        internal RegisteredInstance(string version, bool withSetup = true)
        {
            // "T" plus the first eight hex digits of a fresh GUID, for example "T3f9a0c1b", so
            // instances from different runs never share a name, service key or folder.
            Name = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Folder = Path.Combine(Path.GetTempPath(), Name);
            Key = SsrsSetup.Register(Name, version, Folder);
            // Removing the Setup subkey right after registration leaves an instance that the
            // installer is expected to skip (see AnInstanceWithoutSetupIsSkipped).
            if (!withSetup)
                Registry.LocalMachine.DeleteSubKeyTree(SqlKey + "\\" + Key + "\\Setup");
        }

        internal const string SqlKey = "Software\\Microsoft\\Microsoft SQL Server";
        /// <summary>
        /// Bin and Config follow from Folder, under its ReportServer subfolder, where the tests
        /// look for installed assemblies and the server configuration.
        /// </summary>
        internal string Bin { get { return Path.Combine(Folder, "ReportServer", "bin"); } }
        internal string Config { get { return Path.Combine(Folder, "ReportServer", "rsreportserver.config"); } }
        /// <summary>
        /// Registry.GetValue gives null when the service key is missing and the given default, also
        /// null, when the State value is missing.
        /// </summary>
        internal string ServiceState { get { return (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\ReportServer$" + Name, "State", null); } }

        /// <summary>
        /// Removes the name under Instance Names\RS, then the instance key tree, then the service
        /// key, and finally the folder together with everything inside it.
        /// </summary>
        public void Dispose()
        {
            // The key is opened writable because DeleteValue needs write access.
            using (RegistryKey names = Registry.LocalMachine.OpenSubKey(SqlKey + "\\Instance Names\\RS", true))
                names.DeleteValue(Name);
            Registry.LocalMachine.DeleteSubKeyTree(SqlKey + "\\" + Key);
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM\\CurrentControlSet\\Services\\ReportServer$" + Name);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Runs MainForm as the program does, with the add-ons it offers in a folder of its own, and
    /// closes every dialog it opens, keeping each one's caption and text.
    /// </summary>
    sealed class InstallerWindow : IDisposable
    {
        /// <summary>
        /// The form is created at field initialization, so the constructor can overwrite its
        /// private workingDirectory before it is shown.
        /// </summary>
        internal readonly MainForm Form = new MainForm();
        /// <summary>
        /// A fresh folder per window keeps one test's add-on files out of another test's listing.
        /// </summary>
        internal readonly string WorkingDirectory = Path.Combine(Path.GetTempPath(), "addons" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each entry is "TypeName|Caption|Text"; Text is empty when the dialog type has no
        /// msgbox_text field. Tests match on substrings or split on '|'.
        /// </summary>
        internal readonly List<string> Dialogs = new List<string>();
        /// <summary>Takes over a dialog, which then closes itself, when it answers true.</summary>
        internal Func<Form, bool> OnDialog = delegate { return false; };
        /// <summary>
        /// HashSet.Add returns false for a form already recorded, so a dialog still visible on a
        /// later tick is not recorded twice. The set also keeps every dialog so that Dispose can
        /// free it.
        /// </summary>
        readonly HashSet<Form> seen = new HashSet<Form>();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, and this includes the nested message loop
        /// of a modal dialog. It can therefore close a dialog while a click handler is blocked
        /// waiting on it.
        /// </summary>
        readonly Timer closer = new Timer { Interval = 50 };

        internal InstallerWindow(params string[] addOns)
        {
            Directory.CreateDirectory(WorkingDirectory);
            foreach (string addOn in addOns)
                File.WriteAllText(Path.Combine(WorkingDirectory, addOn), addOn);
            // The private field is set by reflection before Show, so it is already in place when
            // the form first appears.
            typeof(MainForm).GetField("workingDirectory", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, WorkingDirectory);
            closer.Tick += delegate
            {
                // ToList takes a snapshot before any dialog is closed, because closing a form
                // changes Application.OpenForms while it is being enumerated. The filter drops the
                // main form, hidden forms and forms already seen.
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible && seen.Add(f)).ToList())
                {
                    // The field is looked up on each dialog's own type; a null result records an
                    // empty text.
                    FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Dialogs.Add(open.GetType().Name + "|" + open.Text + "|" + (text == null ? "" : text.GetValue(open)));
                    // A true answer hands the dialog to the test, which must close it itself.
                    // Otherwise it is closed here, which returns control to the handler that
                    // opened it.
                    if (!OnDialog(open))
                        open.Close();
                }
            };
            // The timer runs before the form is shown, so dialogs raised during showing are also
            // caught.
            closer.Start();
            Form.Show();
        }

        internal IEnumerable<SsrsExtensionListViewItem> Rows(RegisteredInstance instance)
        {
            // listView1 is searched through the whole control tree, and Single fails unless
            // exactly one list view has that name. Rows are matched by their first-column text.
            // ToList fixes the result, and an empty list means the instance is not listed.
            return Form.Controls.Find("listView1", true).OfType<ListView>().Single().Items.Cast<SsrsExtensionListViewItem>()
                .Where(row => row.Text == instance.Name).ToList();
        }

        internal void Select(RegisteredInstance instance)
        {
            // Single throws unless exactly one row belongs to the instance.
            Rows(instance).Single().Selected = true;
        }

        internal void Click(string handler)
        {
            // The private handler is called directly with a null sender. It runs synchronously, so
            // by the time Click returns, every dialog it raised has been recorded and closed.
            // Exceptions from the handler come back wrapped in TargetInvocationException.
            typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { null, EventArgs.Empty });
        }

        public void Dispose()
        {
            // The timer is disposed first so that no tick runs against forms that are already
            // disposed.
            closer.Dispose();
            foreach (Form dialog in seen)
                dialog.Dispose();
            Form.Dispose();
            // The folder is deleted last, after the form that refers to it is gone.
            Directory.Delete(WorkingDirectory, true);
        }
    }

    public class InstallerTests
    {
        [Fact]
        public void StartListsEachInstanceAddOnWithItsInstalledState()
        {
            using (RegisteredInstance instance = new RegisteredInstance("8.0.2039"))
            using (InstallerWindow window = new InstallerWindow(InstallerHelper.TelvilioRenderingAssembly2005))
            {
                // With only the 2005 rendering file offered and server version 8.0.2039, exactly
                // one row is expected for the instance.
                SsrsExtensionListViewItem row = window.Rows(instance).Single();
                // Nothing has been installed into the fresh folder, so the row starts unchecked.
                Assert.False(row.Checked);
                // The columns are the instance name, the add-on's display name, the server version
                // and the instance folder.
                Assert.Equal(new[] { instance.Name, "XAML Renderer", "8.0.2039", instance.Folder }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            }
        }

        [Fact]
        public void ApplyInstallsACheckedRowAndRemovesAnUncheckedOne()
        {
            using (RegisteredInstance instance = new RegisteredInstance("8.0.2039"))
            using (InstallerWindow window = new InstallerWindow(InstallerHelper.TelvilioRenderingAssembly2005))
            {
                // Checking the row marks the add-on for installation; btInstall_Click then applies
                // the check state.
                window.Rows(instance).Single().Checked = true;
                window.Click("btInstall_Click");

                // Installing copies the assembly into bin and adds a Render extension named XAML,
                // whose Type is the class name followed by the assembly name.
                Assert.True(File.Exists(Path.Combine(instance.Bin, "GalleVel.XamlRendering.dll")));
                XmlDocument config = new XmlDocument();
                config.Load(instance.Config);
                Assert.Equal("GalleVel.XamlRendering.XamlRenderer,GalleVel.XamlRendering",
                    ((XmlElement)config.SelectSingleNode("/Configuration/Extensions/Render/Extension[@Name='XAML']")).GetAttribute("Type"));
                // Rows are read again after the click, so this checks the state the form shows
                // once changes are applied.
                Assert.True(window.Rows(instance).Single().Checked);
                Assert.Contains(window.Dialogs, d => d.Contains("Changes Completed"));

                // Unchecking the row and applying again must undo both the file copy and the
                // config entry.
                window.Rows(instance).Single().Checked = false;
                window.Click("btInstall_Click");

                Assert.False(File.Exists(Path.Combine(instance.Bin, "GalleVel.XamlRendering.dll")));
                // The config is reloaded from disk because the XmlDocument still holds the earlier
                // copy.
                config.Load(instance.Config);
                Assert.Null(config.SelectSingleNode("//Extension"));
                Assert.False(window.Rows(instance).Single().Checked);
            }
        }

        /// <summary>
        /// Each case lists, in list order, the rows offered for one server version as
        /// "DisplayName=file+file", joined with commas. 8.0.2039 gets a single renderer, while 9.00
        /// and 10.50 get four add-ons each, and 10.50 adds one version-specific file to the second
        /// renderer.
        /// </summary>
        [Theory]
        [InlineData("8.0.2039", "XAML Renderer=GalleVel.XamlRendering.dll")]
        [InlineData("9.00.1399", "Data=GalleVel.DataExtension.dll,Security=GalleVel.Security.dll,XAML2 Renderer=PerpetuumSoft.ReportingServices.XamlRendering.dll+PerpetuumSoft.ReportingServices.XamlRendering.Xayp.dll,XAML Renderer=GalleVel.XamlRendering.2008.dll")]
        [InlineData("10.50.1600", "Data=GalleVel.DataExtension.dll,Security=GalleVel.Security.dll,XAML2 Renderer=PerpetuumSoft.ReportingServices.XamlRendering.dll+PerpetuumSoft.ReportingServices.XamlRendering.2008R2.dll+PerpetuumSoft.ReportingServices.XamlRendering.Xayp.dll,XAML Renderer=GalleVel.XamlRendering.2008R2.dll")]
        public void EachServerVersionOffersItsOwnAddOns(string version, string offered)
        {
            // All eight add-on files are present, so only the server version decides which add-ons
            // are offered.
            using (RegisteredInstance instance = new RegisteredInstance(version))
            using (InstallerWindow window = new InstallerWindow(InstallerHelper.TelvilioRenderingAssembly2005, InstallerHelper.TelvilioRenderingAssembly2008,
                InstallerHelper.TelvilioRenderingAssembly2008R2, InstallerHelper.TelvilioDataExtensionAssembly, InstallerHelper.TelvilioSecurityAssembly,
                InstallerHelper.Telvilio2RenderingAssembly2008, InstallerHelper.Telvilio2RenderingAssembly2008R2, InstallerHelper.Telvilio2RenderingExtensionLinkAssembly))
            {
                // The file names come from RequiredFiles.Keys in the dictionary's enumeration
                // order.
                Assert.Equal(offered, string.Join(",", window.Rows(instance).Select(row => row.ssrsExtension.ExtensionDisplayName + "=" + string.Join("+", row.ssrsExtension.RequiredFiles.Keys))));
            }
        }

        [Fact]
        public void AnInstanceWithoutSetupIsSkipped()
        {
            using (RegisteredInstance instance = new RegisteredInstance("8.0.2039", withSetup: false))
            using (InstallerWindow window = new InstallerWindow(InstallerHelper.TelvilioRenderingAssembly2005))
            {
                // The instance without a Setup key gets no row and raises no dialog.
                Assert.Empty(window.Rows(instance));
                Assert.Empty(window.Dialogs);
            }
        }

        [Fact]
        public void AnAddOnMissingARequiredFileIsNotInstalled()
        {
            using (RegisteredInstance instance = new RegisteredInstance("8.0.2039"))
            using (InstallerWindow window = new InstallerWindow(InstallerHelper.TelvilioRenderingAssembly2005))
            {
                SsrsExtension extension = window.Rows(instance).Single().ssrsExtension;
                // The extension is installed through InstallerHelper directly rather than through
                // the form, using the same add-on folder.
                new InstallerHelper(window.WorkingDirectory).Install(extension);
                // CheckInstallation sets IsExtensionInstalled again each time it is called, so the
                // second call reflects the deleted file.
                InstallerHelper.CheckInstallation(extension);
                Assert.True(extension.IsExtensionInstalled);

                // Deleting one required file from bin is enough for the add-on to count as not
                // installed.
                File.Delete(Path.Combine(instance.Bin, InstallerHelper.TelvilioRenderingAssembly2005));
                InstallerHelper.CheckInstallation(extension);
                Assert.False(extension.IsExtensionInstalled);
            }
        }
    
        [Fact]
        public void RequestLicenseWritesARequestNamingThisMachineAndItsSerial()
        {
            // The request is expected in My Documents as "<machine>_license_request.xml". It is
            // deleted first so that a leftover file cannot satisfy the checks below.
            string request = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Environment.MachineName + "_license_request.xml");
            File.Delete(request);
            using (RegisteredInstance instance = new RegisteredInstance("8.0.2039"))
            using (InstallerWindow window = new InstallerWindow(InstallerHelper.TelvilioRenderingAssembly2005))
            {
                // No row is selected yet, so the handler is expected to refuse with "Instance
                // Selection Required".
                window.Click("btRequestLicense_Click");
                Assert.Contains(window.Dialogs, d => d.Contains("Instance Selection Required"));

                string serverName = null;
                bool writtenWithoutName = true;
                // From here on the licensing dialog is taken over, while any other dialog is still
                // recorded and closed.
                window.OnDialog = dialog =>
                {
                    LicensingDialog licensing = dialog as LicensingDialog;
                    if (licensing == null)
                        return false;
                    MethodInfo request_Click = typeof(LicensingDialog).GetMethod("btRequest_Click", BindingFlags.NonPublic | BindingFlags.Instance);
                    // BeginInvoke queues the work on the UI thread, so it runs after this tick
                    // returns, while the modal licensing dialog's loop is still running.
                    licensing.BeginInvoke((MethodInvoker)delegate
                    {
                        // The prefilled name is saved and then cleared, so the first request must
                        // fail with "Server Name Required" and write no file.
                        serverName = licensing.txtServerMachineName.Text;
                        licensing.txtServerMachineName.Text = "";
                        request_Click.Invoke(licensing, new object[] { null, EventArgs.Empty });
                        writtenWithoutName = File.Exists(request);
                        // With the name restored, the second request is the one expected to write
                        // the file.
                        licensing.txtServerMachineName.Text = serverName;
                        request_Click.Invoke(licensing, new object[] { null, EventArgs.Empty });
                    });
                    return true;
                };
                window.Select(instance);
                window.Click("btRequestLicense_Click");

                // The dialog is expected to be prefilled as "<machine>\<instance>".
                Assert.Equal(Environment.MachineName + "\\" + instance.Name, serverName);
                Assert.False(writtenWithoutName);
                Assert.Contains(window.Dialogs, d => d.Contains("Server Name Required"));
                XmlDocument requestFile = new XmlDocument();
                requestFile.Load(request);
                XmlElement extension = (XmlElement)requestFile.DocumentElement.SelectSingleNode("XamlSSRSExtension");
                Assert.Equal(serverName, extension.GetAttribute("Server"));
                Assert.Equal(Environment.MachineName, extension.GetAttribute("Name"));
                // SN must equal the trimmed contents of /etc/machine-id.
                Assert.Equal(File.ReadAllText("/etc/machine-id").Trim(), extension.GetAttribute("SN"));
                File.Delete(request);
            }
        }

        [Fact]
        public void ViewLicenseOpensTheLicenseNamingThisMachineOrSaysWhatIsMissing()
        {
            using (RegisteredInstance instance = new RegisteredInstance("8.0.2039"))
            using (InstallerWindow window = new InstallerWindow(InstallerHelper.TelvilioRenderingAssembly2005))
            {
                // The license is read from server_license.xml in the selected instance's bin
                // folder.
                string license = Path.Combine(instance.Bin, "server_license.xml");
                File.WriteAllText(license, "<License><XamlSSRSExtension Name='other' /></License>");
                window.Select(instance);
                // The first view uses a license naming another machine, the second a license
                // naming this one, and the third runs after bin has been deleted.
                window.Click("btViewLicense_Click");
                File.WriteAllText(license, "<License><XamlSSRSExtension Name='" + Environment.MachineName + "' /></License>");
                window.Click("btViewLicense_Click");
                Directory.Delete(instance.Bin, true);
                window.Click("btViewLicense_Click");

                // FrmLicense has no msgbox_text field, so its record ends with '|' and is trimmed.
                // Other records are reduced to their caption, which is the second field.
                Assert.Equal(new[] { "Instance: " + instance.Name, "FrmLicense|License for Instance: " + instance.Name, "Invalid Path" },
                    window.Dialogs.Select(d => d.StartsWith("FrmLicense") ? d.TrimEnd('|') : d.Split('|')[1]));
            }
        }

        [Fact]
        public void RestartServicesRestartsTheInstancesReportServerService()
        {
            using (RegisteredInstance instance = new RegisteredInstance("8.0.2039"))
            using (InstallerWindow window = new InstallerWindow(InstallerHelper.TelvilioRenderingAssembly2005))
            {
                // The service is marked Stopped first, so a later "Running" can only come from the
                // restart.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\ReportServer$" + instance.Name, "State", "Stopped");
                window.Click("btRestartServices_Click");

                Assert.Equal("Running", instance.ServiceState);
                // EndsWith matches the dialog's text, which is the last field of the record.
                Assert.Contains(window.Dialogs, d => d.EndsWith("SSRS has been restarted."));
            }
        }
    }
}
