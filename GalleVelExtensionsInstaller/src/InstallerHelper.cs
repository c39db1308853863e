/*
 * Installs and removes one add-on on one server instance: the add-on's files go into the
 * instance's ReportServer\bin and its Extension entries into rsreportserver.config, under the
 * add-on's ExtensionNodePath.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace GalleVel.Extensions.Installer
{
    /// <summary>
    /// Every path is built from SsrsExtension.SqlPath, which must name the folder that holds
    /// ReportServer. Install and Uninstall use the instance's working directory only as the copy
    /// source, while CheckInstallation needs no instance.
    /// </summary>
    internal class InstallerHelper
    {
        public const string TelvilioRenderingAssembly2005 = "GalleVel.XamlRendering.dll";
        public const string TelvilioRenderingAssembly2008 = "GalleVel.XamlRendering.2008.dll";
        public const string TelvilioRenderingAssembly2008R2 = "GalleVel.XamlRendering.2008R2.dll";
        public const string TelvilioDataExtensionAssembly = "GalleVel.DataExtension.dll";
        public const string TelvilioSecurityAssembly = "GalleVel.Security.dll";
        public const string Telvilio2RenderingAssembly2008 = "PerpetuumSoft.ReportingServices.XamlRendering.dll";
        public const string Telvilio2RenderingAssembly2008R2 = "PerpetuumSoft.ReportingServices.XamlRendering.2008R2.dll";
        public const string Telvilio2RenderingExtensionLinkAssembly = "PerpetuumSoft.ReportingServices.XamlRendering.Xayp.dll";
        public const string RootFolder = "ReportServer";
        public const string ConfigFile = "rsreportserver.config";

        /// <summary>
        /// Install copies each required file from here, joining the file name to this folder
        /// unchanged.
        /// </summary>
        string workingDirectory;

        public InstallerHelper(string workingDirectory)
        {
            this.workingDirectory = workingDirectory;
        }

        /// <summary>
        /// Sets IsExtensionInstalled: every Extension entry is in the configuration and every
        /// required file marked true is in the bin folder.
        /// </summary>
        public static void CheckInstallation(SsrsExtension ssrsExtension)
        {
            // Reset first, so that every early return below leaves the add-on reported as not
            // installed.
            ssrsExtension.IsExtensionInstalled = false;
            XmlDocument config = LoadConfig(ssrsExtension);
            // A missing config file counts as not installed rather than as an error.
            if (config == null)
                return;

            // ExtensionNodePath is an XPath evaluated from the document element. A path that
            // matches nothing also counts as not installed.
            XmlNode extensionsNode = config.DocumentElement.SelectSingleNode(ssrsExtension.ExtensionNodePath);
            if (extensionsNode == null)
                return;

            // An entry matches only when both Name and Type are equal, so an entry with the same
            // Name but another Type counts as absent.
            foreach (KeyValuePair<string, string> typeName in ssrsExtension.ExtensionTypeNames)
            {
                if (FindExtension(extensionsNode, typeName) == null)
                    return;
            }

            foreach (KeyValuePair<string, bool> file in ssrsExtension.RequiredFiles)
            {
                // Files marked false are still copied by Install and deleted by Uninstall, but
                // they are not checked here. For example, with {"a.dll": true, "b.pdb": false},
                // the add-on counts as installed as soon as a.dll exists.
                if (file.Value && !File.Exists(Path.Combine(GetBinPath(ssrsExtension), file.Key)))
                    return;
            }

            ssrsExtension.IsExtensionInstalled = true;
        }

        /// <summary>
        /// Copies the add-on's files into the bin folder and adds its missing Extension entries.
        /// </summary>
        public void Install(SsrsExtension ssrsExtension)
        {
            // Existing files are overwritten. If a source file is missing, File.Copy throws before
            // the config is touched, and the files already copied stay in place.
            foreach (string file in ssrsExtension.RequiredFiles.Keys)
            {
                File.Copy(Path.Combine(this.workingDirectory, file), Path.Combine(GetBinPath(ssrsExtension), file), true);
            }

            // The config file and the node at ExtensionNodePath must exist here. LoadConfig
            // returns null when the file is missing, and nothing below checks for it.
            XmlDocument config = LoadConfig(ssrsExtension);
            XmlNode extensionsNode = config.DocumentElement.SelectSingleNode(ssrsExtension.ExtensionNodePath);
            foreach (KeyValuePair<string, string> typeName in ssrsExtension.ExtensionTypeNames)
            {
                // Entries that are already present are skipped, so running Install again adds no
                // duplicates.
                if (FindExtension(extensionsNode, typeName) != null)
                    continue;

                // The new element gets the same Name and Type attributes that FindExtension
                // compares, so CheckInstallation finds it afterwards.
                XmlElement extension = config.CreateElement("Extension");
                extension.SetAttribute("Name", typeName.Key);
                extension.SetAttribute("Type", typeName.Value);
                extensionsNode.AppendChild(extension);
            }
            // The whole document is saved back to the path it was loaded from.
            config.Save(GetConfigPath(ssrsExtension));
        }

        /// <summary>
        /// Removes the add-on's Extension entries and the files it copied.
        /// </summary>
        public void Uninstall(SsrsExtension ssrsExtension)
        {
            // Same precondition as Install: the config file and the node must exist.
            XmlDocument config = LoadConfig(ssrsExtension);
            XmlNode extensionsNode = config.DocumentElement.SelectSingleNode(ssrsExtension.ExtensionNodePath);
            foreach (KeyValuePair<string, string> typeName in ssrsExtension.ExtensionTypeNames)
            {
                XmlNode extension;
                // FindExtension returns only the first match, so searching again after each
                // removal also clears duplicate entries with the same Name and Type.
                while ((extension = FindExtension(extensionsNode, typeName)) != null)
                    extensionsNode.RemoveChild(extension);
            }
            config.Save(GetConfigPath(ssrsExtension));

            // Files are deleted only after the config no longer names them. File.Delete does
            // nothing for a file that is already gone.
            foreach (string file in ssrsExtension.RequiredFiles.Keys)
            {
                File.Delete(Path.Combine(GetBinPath(ssrsExtension), file));
            }
        }

        /// <summary>
        /// Looks only at direct Extension children of the node and compares both attributes with
        /// ordinal, case-sensitive equality. Returns the first match, or null if there is none.
        /// </summary>
        private static XmlNode FindExtension(XmlNode extensionsNode, KeyValuePair<string, string> typeName)
        {
            foreach (XmlNode node in extensionsNode.SelectNodes("Extension"))
            {
                XmlElement extension = (XmlElement)node;
                if (extension.GetAttribute("Name") == typeName.Key && extension.GetAttribute("Type") == typeName.Value)
                    return extension;
            }
            return null;
        }

        /// <summary>
        /// Returns null instead of throwing when the file is missing. A file that is not
        /// well-formed XML still throws from Load.
        /// </summary>
        private static XmlDocument LoadConfig(SsrsExtension ssrsExtension)
        {
            string configPath = GetConfigPath(ssrsExtension);
            if (!File.Exists(configPath))
                return null;

            XmlDocument config = new XmlDocument();
            config.Load(configPath);
            return config;
        }

        private static string GetConfigPath(SsrsExtension ssrsExtension)
        {
            // For example, a SqlPath of "D:\RS" gives "D:\RS\ReportServer\rsreportserver.config".
            return Path.Combine(ssrsExtension.SqlPath, RootFolder + "\\" + ConfigFile);
        }

        private static string GetBinPath(SsrsExtension ssrsExtension)
        {
            // Uses the same base as the config: a SqlPath of "D:\RS" gives
            // "D:\RS\ReportServer\bin".
            return Path.Combine(ssrsExtension.SqlPath, RootFolder + "\\bin");
        }
    }
}
