using Microsoft.Win32;

namespace ZUninstaller
{
    enum LeftoverKind { Folder, File, RegistryKey, RegistryValue }

    /// <summary>
    /// One thing a program left behind, as Leftovers.Scan lists it and Leftovers.Remove removes it.
    /// </summary>
    class Leftover
    {
        public LeftoverKind Kind;
        /// <summary>The file or folder path, or the printable key path for registry items.</summary>
        public string Path = "";
        /// <summary>Where it was found, as the user reads it.</summary>
        public string Where = "";
        public long Bytes;
        public RegistryHive Hive;
        public string SubKey = "";
        /// <summary>Set only for a startup value.</summary>
        public string ValueName;
        /// <summary>Ticked by the user; only selected items are removed.</summary>
        public bool Selected;

        public bool IsRegistry
        {
            get { return Kind == LeftoverKind.RegistryKey || Kind == LeftoverKind.RegistryValue; }
        }

        public string Display
        {
            get { return Kind == LeftoverKind.RegistryValue ? Path + " : " + ValueName : Path; }
        }
    }
}
