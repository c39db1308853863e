/*
 * Holds the settable facts about one add-on on one server instance. The two dictionaries are
 * created with the object and have getters only, so callers fill them in place rather than
 * replacing them. ExtensionDisplayName turns ExtensionType into a display label and throws for any
 * type it doesn't list, so ExtensionType must hold one of the four handled values before the label
 * is read.
 */
using System;
using System.Collections.Generic;

namespace GalleVel.Extensions.Installer
{
    internal class SsrsExtension
    {
        SsrsExtensionType _ExtensionType;
        /// <summary>
        /// Starts empty and can't be reassigned, so entries are only added or changed through
        /// RequiredFiles.
        /// </summary>
        Dictionary<string, bool> _RequiredFiles = new Dictionary<string, bool>();
        string _InstanceKey;
        string _InstanceName;
        bool _IsExtensionInstalled;
        string _ProductName;
        string _SqlPath;
        /// <summary>
        /// Stays null until assigned; nothing here checks it before use.
        /// </summary>
        Version _Version;
        string _ExtensionNodePath;
        /// <summary>
        /// Like RequiredFiles, this map starts empty and is edited only through its getter.
        /// </summary>
        Dictionary<string, string> _ExtensionTypeNames = new Dictionary<string, string>();

        public SsrsExtensionType ExtensionType
        {
            get { return _ExtensionType; }
            set { _ExtensionType = value; }
        }

        public Dictionary<string, bool> RequiredFiles
        {
            get { return _RequiredFiles; }
        }

        public string InstanceKey
        {
            get { return _InstanceKey; }
            set { _InstanceKey = value; }
        }

        public string InstanceName
        {
            get { return _InstanceName; }
            set { _InstanceName = value; }
        }

        public bool IsExtensionInstalled
        {
            get { return _IsExtensionInstalled; }
            set { _IsExtensionInstalled = value; }
        }

        public string ProductName
        {
            get { return _ProductName; }
            set { _ProductName = value; }
        }

        public string SqlPath
        {
            get { return _SqlPath; }
            set { _SqlPath = value; }
        }

        public Version Version
        {
            get { return _Version; }
            set { _Version = value; }
        }

        public string ExtensionNodePath
        {
            get { return _ExtensionNodePath; }
            set { _ExtensionNodePath = value; }
        }

        public Dictionary<string, string> ExtensionTypeNames
        {
            get { return _ExtensionTypeNames; }
        }

        public string ExtensionDisplayName
        {
            get 
            {
                // An unset ExtensionType holds the enum's zero value, which yields a label only if
                // it is one of these four cases.
                switch (ExtensionType)
                {
                    case SsrsExtensionType.DataExtension:
                        return "Data";
                    case SsrsExtensionType.SecurityExtension:
                        return "Security";
                    case SsrsExtensionType.XamlRenderingExtension:
                        return "XAML Renderer";
                    case SsrsExtensionType.Xaml2RenderingExtension:
                        return "XAML2 Renderer";
                    default:
                        // Any other value, including an undefined integer cast to the enum, throws
                        // instead of returning a fallback label.
                        throw new Exception("Invalid Extension Name");

                }
            }
        }
    }
}
