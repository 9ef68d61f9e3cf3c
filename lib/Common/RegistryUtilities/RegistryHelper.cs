/*
 * Reads the registry by full path: the first segment names a hive, which GetKeyAndSubkey maps to
 * its root key, and OpenKey opens the rest below it, read-only. The existence checks open the key,
 * test it and dispose it in one step, so no opened handle outlives a call.
 */
namespace Alvario.Common.RegistryUtilities;

using System;

using Microsoft.Win32;

/// <summary>
/// Registry look-ups by full key path, such as HKEY_CURRENT_USER\Software\Foo.
/// </summary>
public static class RegistryHelper
{
    /// <summary>
    /// Returns the hive's key and leaves the path below it in keyName.
    /// </summary>
    public static RegistryKey GetKeyAndSubkey(ref string keyName)
    {
        // Splits at the first backslash: "HKEY_CURRENT_USER\Software\Foo" has its separator at 17,
        // giving hive "HKEY_CURRENT_USER" and leaving "Software\Foo"; a path with no backslash is
        // all hive and leaves an empty subkey.
        var separator = keyName.IndexOf('\\');
        var hiveName = separator < 0 ? keyName : keyName.Substring(0, separator);
        keyName = separator < 0 ? string.Empty : keyName.Substring(separator + 1);

        // Hive names match ignoring case; abbreviations such as HKCU are not listed and throw.
        switch (hiveName.ToUpperInvariant())
        {
            case "HKEY_CURRENT_USER":
                return Registry.CurrentUser;
            case "HKEY_LOCAL_MACHINE":
                return Registry.LocalMachine;
            case "HKEY_CLASSES_ROOT":
                return Registry.ClassesRoot;
            case "HKEY_USERS":
                return Registry.Users;
            case "HKEY_CURRENT_CONFIG":
                return Registry.CurrentConfig;
            default:
                throw new ArgumentException($"Unknown registry hive '{hiveName}'.", nameof(keyName));
        }
    }

    public static bool RegistryKeyExists(string path)
    {
        using var key = OpenKey(path);
        return key != null;
    }

    public static bool RegistryKeyIsEmpty(string path)
    {
        using var key = OpenKey(path);
        // A missing key does not count as empty, so this is false both for absent keys and for
        // keys holding anything.
        return key != null && key.SubKeyCount == 0 && key.ValueCount == 0;
    }

    /// <summary>
    /// "(Default)" names the key's unnamed value.
    /// </summary>
    public static bool RegistryValueExists(string path, string valueName)
    {
        if (string.Equals(valueName, "(Default)", StringComparison.OrdinalIgnoreCase))
        {
            valueName = string.Empty;
        }

        using var key = OpenKey(path);
        return key?.GetValue(valueName) != null;
    }

    private static RegistryKey? OpenKey(string path)
    {
        var keyName = path;
        var hive = GetKeyAndSubkey(ref keyName);
        return hive.OpenSubKey(keyName);
    }
}
