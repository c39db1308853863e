/*
 * STAND-IN for an SSRS installation, for the installer to find: registers one Reporting Services
 * instance in the registry where the installer reads it (Mono keeps HKLM under
 * /etc/mono/registry), registers its report server service for the WMI stand-in, and lays out
 * its folder with ReportServer/rsreportserver.config and ReportServer/bin.
 *   mono SsrsSetup.exe NAME VERSION FOLDER
 */
using System;
using System.IO;
using Microsoft.Win32;

public static class SsrsSetup
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: SsrsSetup NAME VERSION FOLDER");
            return 2;
        }
        Console.WriteLine("Registered " + Register(args[0], args[1], Path.GetFullPath(args[2])));
        return 0;
    }

    /// <summary>Registers the instance and lays out its folder; returns the instance key.</summary>
    public static string Register(string name, string version, string folder)
    {
        string instanceKey = "MSRS." + name;
        using (RegistryKey sql = Registry.LocalMachine.CreateSubKey("Software\\Microsoft\\Microsoft SQL Server"))
        {
            using (RegistryKey names = sql.CreateSubKey("Instance Names\\RS"))
                names.SetValue(name, instanceKey);
            using (RegistryKey setup = sql.CreateSubKey(instanceKey + "\\Setup"))
            {
                setup.SetValue("Version", version);
                setup.SetValue("SQLPath", folder);
                setup.SetValue("ProductCode", Guid.NewGuid().ToString("B").ToUpper());
            }
        }

        string serviceName = name.ToUpper() == "MSSQLSERVER" ? "ReportServer" : "ReportServer$" + name;
        using (RegistryKey service = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName))
        {
            service.SetValue("ImagePath", "\"" + Path.Combine(folder, "ReportServer", "bin", "ReportingServicesService.exe") + "\"");
            service.SetValue("State", "Running");
        }

        Directory.CreateDirectory(Path.Combine(folder, "ReportServer", "bin"));
        string config = Path.Combine(folder, "ReportServer", "rsreportserver.config");
        if (!File.Exists(config))
            File.WriteAllText(config, "<Configuration>\n  <Extensions>\n    <Render />\n    <Data />\n    <Security />\n  </Extensions>\n</Configuration>\n");
        return instanceKey;
    }
}
