/*
 * Stand-in for Windows' reg.exe, which Mono lacks, for the one call Leftovers.Backup makes:
 *   reg.exe export "HKCU\<key>" "<file>.reg" /y
 * Writes the key, its values and its subkeys, as Mono's registry holds them, into a .reg text
 * file. Exits 1 when the key is missing, or when the file exists and /y is not given.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

static class Reg
{
    static int Main(string[] args)
    {
        // Only export is handled here; reg.exe also runs query, add, delete and its other
        // operations.
        if (args.Length < 3 || !args[0].Equals("export", StringComparison.OrdinalIgnoreCase))
            return Fail("only \"reg export KEY FILE [/y]\" is supported.");

        int slash = args[1].IndexOf('\\');
        string root = (slash < 0 ? args[1] : args[1].Substring(0, slash)).ToUpperInvariant();
        string subKey = slash < 0 ? "" : args[1].Substring(slash + 1);
        RegistryKey hive;
        // Only HKCU and HKLM roots are accepted here, while reg.exe also takes HKCR, HKU and HKCC.
        if (root == "HKCU" || root == "HKEY_CURRENT_USER") hive = Registry.CurrentUser;
        else if (root == "HKLM" || root == "HKEY_LOCAL_MACHINE") hive = Registry.LocalMachine;
        else return Fail("Invalid key name.");

        bool overwrite = args.Length > 3 && args[3].Equals("/y", StringComparison.OrdinalIgnoreCase);
        using (RegistryKey key = hive.OpenSubKey(subKey))
        {
            if (key == null) return Fail("The system was unable to find the specified registry key or value.");
            // An existing file without /y ends with an error and exit code 1 here, where reg.exe
            // asks whether to overwrite it.
            if (File.Exists(args[2]) && !overwrite) return Fail(args[2] + " exists; /y overwrites it.");
            StringBuilder sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            Write(sb, key, hive.Name + (subKey.Length > 0 ? "\\" + subKey : ""));
            File.WriteAllText(args[2], sb.Append("\r\n").ToString(), Encoding.Unicode);
        }
        Console.WriteLine("The operation completed successfully.");
        return 0;
    }

    static int Fail(string message)
    {
        Console.Error.WriteLine("ERROR: " + message);
        return 1;
    }

    static void Write(StringBuilder sb, RegistryKey key, string path)
    {
        sb.Append("\r\n[").Append(path).Append("]\r\n");
        foreach (string name in key.GetValueNames())
        {
            sb.Append(name.Length == 0 ? "@" : Quote(name)).Append('=');
            object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            switch (key.GetValueKind(name))
            {
                case RegistryValueKind.String: sb.Append(Quote((string)value)); break;
                case RegistryValueKind.DWord: sb.Append("dword:").Append(((int)value).ToString("x8")); break;
                case RegistryValueKind.ExpandString: Hex(sb, "hex(2):", Encoding.Unicode.GetBytes(value + "\0")); break;
                case RegistryValueKind.MultiString:
                    Hex(sb, "hex(7):", Encoding.Unicode.GetBytes(string.Join("\0", (string[])value) + "\0\0")); break;
                case RegistryValueKind.QWord: Hex(sb, "hex(b):", BitConverter.GetBytes((long)value)); break;
                default: Hex(sb, "hex:", value as byte[] ?? new byte[0]); break;
            }
            sb.Append("\r\n");
        }
        foreach (string child in key.GetSubKeyNames())
            using (RegistryKey sub = key.OpenSubKey(child))
                Write(sb, sub, path + "\\" + child);
    }

    static string Quote(string s)
    {
        return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    static void Hex(StringBuilder sb, string prefix, byte[] bytes)
    {
        sb.Append(prefix);
        for (int i = 0; i < bytes.Length; i++) sb.Append(i > 0 ? "," : "").Append(bytes[i].ToString("x2"));
    }
}
