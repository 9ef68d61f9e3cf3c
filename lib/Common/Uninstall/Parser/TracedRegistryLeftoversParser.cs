/*
 * Turns a traced application's registry keys and values into leftover items, tests each through
 * RegistryHelper, and expands a key into every value and subkey beneath it; keys have a null value
 * name.
 */
namespace Alvario.Common.Uninstall.Parser;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Data;

using Infrastructure.Uninstall.Leftovers;

using Leftovers;

using RegistryUtilities;

/// <summary>
/// The traced registry keys and values; a traced key brings its subkeys and values.
/// </summary>
public class TracedRegistryLeftoversParser : TracedLeftoversDataParser
{
    public TracedRegistryLeftoversParser(ApplicationDataEntity applicationData, CancellationToken cancellationToken)
        : base(applicationData, cancellationToken)
    {
    }

    public override List<ILeftoverItemModel> GetTracedInfo()
    {
        var keys = this.ApplicationData.RegistryKeys.Select(path => CreateKey(Environment.ExpandEnvironmentVariables(path), true));
        var values = this.ApplicationData.RegistryValues.Select(path =>
        {
            path = Environment.ExpandEnvironmentVariables(path);
            // Each traced value must contain a backslash: "HKEY_CURRENT_USER\Software\X\Y" splits
            // at the last one into key "HKEY_CURRENT_USER\Software\X" and value "Y".
            var separator = path.LastIndexOf('\\');
            return CreateValue(path.Substring(0, separator), path.Substring(separator + 1), true);
        });

        // Keys come before values; the selects are lazy, so expansion and the cancellation check
        // both run as ToList pulls each item.
        return keys.Concat(values).Select(item =>
        {
            this.CancellationToken.ThrowIfCancellationRequested();
            return item;
        }).ToList();
    }

    protected override bool Exists(ILeftoverItemModel item)
    {
        return item.ValueName == null
            ? RegistryHelper.RegistryKeyExists(item.Path)
            : RegistryHelper.RegistryValueExists(item.Path, item.ValueName);
    }

    /// <summary>
    /// The values and subkeys of a key, all the way down.
    /// </summary>
    protected override IEnumerable<ILeftoverItemModel> GetChilds(ILeftoverItemModel item)
    {
        if (item.ValueName != null)
        {
            yield break;
        }

        var keyName = item.Path;
        string[] valueNames;
        string[] subKeyNames;
        // The names are copied out and the key is closed before anything is yielded, so no handle
        // stays open while the caller or the recursion consumes items; a missing key yields
        // nothing.
        using (var key = RegistryHelper.GetKeyAndSubkey(ref keyName).OpenSubKey(keyName))
        {
            if (key == null)
            {
                yield break;
            }

            valueNames = key.GetValueNames();
            subKeyNames = key.GetSubKeyNames();
        }

        foreach (var valueName in valueNames)
        {
            // The unnamed value is named "(Default)", as RegistryHelper reads it.
            yield return CreateValue(item.Path, valueName.Length == 0 ? "(Default)" : valueName, false);
        }

        // Depth first: key K with subkey S gives K's values, then K\S, then S's values and
        // subkeys.
        foreach (var subKeyName in subKeyNames)
        {
            var subKey = CreateKey($@"{item.Path}\{subKeyName}", false);
            yield return subKey;
            foreach (var child in this.GetChilds(subKey))
            {
                yield return child;
            }
        }
    }

    private static ILeftoverItemModel CreateKey(string path, bool isFromTrace)
    {
        // The name is the last path segment; with no backslash LastIndexOf gives -1, so the whole
        // path is the name.
        return new LeftoverItemModel(path, path.Substring(path.LastIndexOf('\\') + 1), isFromTrace, null);
    }

    private static ILeftoverItemModel CreateValue(string path, string valueName, bool isFromTrace)
    {
        return new LeftoverItemModel(path, valueName, isFromTrace, valueName);
    }
}
