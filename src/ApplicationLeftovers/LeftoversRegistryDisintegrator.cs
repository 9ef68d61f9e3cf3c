/*
 * Deletes checked registry leftovers and records what it handled in a result object. Remove runs
 * RemoveLeftovers on a task. That method walks the root items whose trash type is Registry and
 * lets each root visit its items through a callback. For checked value or key items, the callback
 * deletes the item, then climbs upward and removes parent keys that have become empty. Per-item
 * failures are logged and still added to the result. A cancellation or other exception reaching
 * the outer catch ends the walk with Interrupted or Error, while a full walk ends with Completed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Alvario.Modules.Uninstall.Explorer;
using Alvario.Common.RegistryUtilities;
using System.Threading;
using System.IO;
using Alvario.Modules.Uninstall.ProgramLeftovers;
using Alvario.Common.Uninstall.Leftovers;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Microsoft.Win32;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    // Inside the namespace, so that Logging names this alias and not the namespace Alvario.Modules.Logging.
    using Logging = Alvario.Modules.Logging.Loggers;

    public class LeftoversRegistryDisintegrator
    {
        public Task<LeftoversDisintegratorResult> Remove(List<ILeftoverItemHierarchicalModel> leftoverItems, CancellationToken cancellationToken)
        {
            // Exceptions thrown while walking the items are turned into a TaskResult inside
            // RemoveLeftovers rather than faulting the task.
            return Task<LeftoversDisintegratorResult>.Factory.StartNew(() => RemoveLeftovers(leftoverItems, cancellationToken));
        }

        public LeftoversDisintegratorResult RemoveLeftovers(List<ILeftoverItemHierarchicalModel> leftoverItems, CancellationToken cancellationToken)
        {
            LeftoversDisintegratorResult disintegratorResult = new LeftoversDisintegratorResult();
            try
            {
                foreach (ILeftoverItemHierarchicalModel rootItem in leftoverItems)
                {
                    // Cancellation is checked once per root and again for each visited item, so it
                    // takes effect between items rather than in the middle of a delete.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (rootItem.TrashType != TrashType.Registry)
                        continue;

                    rootItem.RemoveLeftover(item =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Items of any other model type are skipped without logging.
                        if (!(item is ProgramLeftoversHierarchicalModel leftoversHierarchicalModel))
                            return;

                        try
                        {
                            // Unchecked items and indeterminate (null) items are left untouched.
                            if (!item.IsChecked.HasValue || !item.IsChecked.Value)
                                return;

                            RemoveLeftover(leftoversHierarchicalModel, disintegratorResult);
                        }
                        catch (Exception exception)
                        {
                            // Errors caught here are logged and the walk goes on; the cancellation
                            // check above sits outside this try, so it is not caught here.
                            Logging.LoggerBase<Logging.LoggersUm>.Current.LogError("RemoveLeftovers", exception);
                        }
                    });
                }
            }
            catch (Exception exception)
            {
                // Both branches log the exception; only the TaskResult differs. Any exception
                // caught while the token is cancelled counts as Interrupted, even if it is not a
                // cancellation exception.
                if (cancellationToken.IsCancellationRequested)
                {
                    Logging.LoggerBase<Logging.LoggersUm>.Current.LogError("RemoveLeftovers", exception);
                    disintegratorResult.TaskResult = TaskResult.Interrupted;
                    return disintegratorResult;
                }
                else
                {
                    Logging.LoggerBase<Logging.LoggersUm>.Current.LogError("RemoveLeftovers", exception);
                    disintegratorResult.TaskResult = TaskResult.Error;
                    return disintegratorResult;
                }
            }

            // Completed is set even when some items failed, and those failures show only in the
            // log and in ProgramLeftovers.
            disintegratorResult.TaskResult = TaskResult.Completed;
            return disintegratorResult;
        }

        /// <summary>
        /// Finds parent path in the registry for a key or a value.
        /// </summary>
        protected string GetParentPath(string path)
        {
            // Example: "HKEY_CURRENT_USER\Software\Foo" gives "HKEY_CURRENT_USER\Software". A path
            // with no backslash, or with only a leading one at index 0, gives null, which ends the
            // upward climb.
            if (string.IsNullOrEmpty(path))
                return null;

            var idx = path.LastIndexOf('\\');

            if (idx > 0)
                return path.Substring(0, idx);
            else
                return null;
        }

        private bool DeleteKey(string keyName)
        {
            // keyName is passed by ref, and the later calls use it as a path under basekey.
            RegistryKey basekey = RegistryHelper.GetKeyAndSubkey(ref keyName);

            // The key is opened read-only, only to test that it exists and to count its children.
            RegistryKey regKey = basekey.OpenSubKey(keyName);
            if (regKey != null)
            {
                string[] subKeys = regKey.GetSubKeyNames();

                // DeleteSubKey throws when child keys exist, so keys with children need
                // DeleteSubKeyTree. A failed delete throws on to the caller.
                if (subKeys.Length > 0)
                {
                    try
                    {
                        basekey.DeleteSubKeyTree(keyName);
                        return true;
                    }
                    finally
                    {
                        regKey.Close();
                        basekey.Close();
                    }
                }
                else
                {
                    try
                    {
                        basekey.DeleteSubKey(keyName);
                        return true;
                    }
                    finally
                    {
                        regKey.Close();
                        basekey.Close();
                    }
                }
            }

            // When the key is missing, nothing is deleted and false is returned; both callers in
            // this class discard the return value.
            basekey.Close();
            return false;
        }

        private bool DeleteValue(string keyName, string value)
        {
            if (string.IsNullOrEmpty(keyName)) return false;
            if (string.IsNullOrEmpty(value)) return false;

            // An empty string is the name of a key's default value in the .NET registry API.
            if (value.Equals("(Default)", StringComparison.OrdinalIgnoreCase))
                value = string.Empty;

            RegistryKey basekey = RegistryHelper.GetKeyAndSubkey(ref keyName);
            // The key is opened writable because RegistryKey.DeleteValue needs write access.
            RegistryKey regKey = basekey.OpenSubKey(keyName, true);
            if (regKey != null)
            {

                // A failed delete throws on to the caller.
                try
                {
                    regKey.DeleteValue(value);
                    return true;
                }
                finally
                {
                    regKey.Close();
                    basekey.Close();
                }
            }
            basekey.Close();
            return false;
        }

        private bool RemoveLeftover(ProgramLeftoversHierarchicalModel leftoversHierarchicalModel, LeftoversDisintegratorResult disintegratorResult)
        {
            // This repeats the caller's check, so a direct call also skips unchecked items.
            if (!leftoversHierarchicalModel.IsChecked.HasValue || !leftoversHierarchicalModel.IsChecked.Value)
                return false;

            try
            {
                // The prefix marks items that came from a trace in the log lines.
                string tracingMark = leftoversHierarchicalModel.Id.IsFromTrace ? "(Traced) " : string.Empty;

                if (leftoversHierarchicalModel.TrashType == TrashType.RegistryValue)
                {
                    if (RegistryHelper.RegistryValueExists(
                        leftoversHierarchicalModel.Id.Path,
                        leftoversHierarchicalModel.Id.ValueName))
                    {
                        DeleteValue(leftoversHierarchicalModel.Id.Path, leftoversHierarchicalModel.Id.ValueName);
                        // A failed delete throws, and the catch below logs and records it.
                        disintegratorResult.ProgramLeftovers.Add(leftoversHierarchicalModel);
                        Logging.LoggerBase<Logging.LoggersUm>.Current.LogInfo(
                                $@"Removed: {tracingMark}""{leftoversHierarchicalModel.Id.Id}""");
                        // Appending the value name lets GetParentPath strip it, so the owning key
                        // is tested next; "HKCU\Software\Foo" with value "Bar" gives
                        // "HKCU\Software\Foo\Bar", and the climb then checks "HKCU\Software\Foo".
                        TryDeleteParentIfEmpty($@"{leftoversHierarchicalModel.Id.Path}\{leftoversHierarchicalModel.Id.ValueName}", disintegratorResult);
                        return true;
                    }
                }
                else if (leftoversHierarchicalModel.TrashType == TrashType.RegistryKey)
                {
                    // Keys that are not from a trace are deleted whenever they exist, subkeys
                    // included; traced keys are deleted only if they exist and RegistryKeyIsEmpty
                    // reports them empty.
                    if ((!leftoversHierarchicalModel.Id.IsFromTrace && RegistryHelper.RegistryKeyExists(leftoversHierarchicalModel.Id.Path)) ||
                        (leftoversHierarchicalModel.Id.IsFromTrace && RegistryHelper.RegistryKeyExists(leftoversHierarchicalModel.Id.Path) && RegistryHelper.RegistryKeyIsEmpty(leftoversHierarchicalModel.Id.Path)))
                    {
                        DeleteKey(leftoversHierarchicalModel.Id.Path);
                        disintegratorResult.ProgramLeftovers.Add(leftoversHierarchicalModel);
                        Logging.LoggerBase<Logging.LoggersUm>.Current.LogInfo(
                                $@"Removed: {tracingMark}""{leftoversHierarchicalModel.Id.Id}""");
                        TryDeleteParentIfEmpty(leftoversHierarchicalModel.Id.Path, disintegratorResult);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the File and Folder types get a "NOT removed" line; registry value and key
                // types fall to the default case, so their failures get only this error log.
                Logging.LoggerBase<Logging.LoggersUm>.Current.LogError($@"Error in RemoveLeftover().", ex);

                string tracingMark = leftoversHierarchicalModel.Id.IsFromTrace ? "(Traced) " : string.Empty;

                switch (leftoversHierarchicalModel.TrashType)
                {
                    case TrashType.File:
                        Logging.LoggerBase<Logging.LoggersUm>.Current.LogInfo(
                            $@"NOT removed: {tracingMark}""{leftoversHierarchicalModel.Id.Id}"" ""{ex.Message}"
                            );
                        break;
                    case TrashType.Folder:
                        Logging.LoggerBase<Logging.LoggersUm>.Current.LogInfo(
                            $@"NOT removed: {tracingMark}""{leftoversHierarchicalModel.Id.Id}"" ""{ex.Message}"
                            );
                        break;
                    default:
                        break;
                }

                // Failed items are still added, so ProgramLeftovers mixes removed items with items
                // that were not removed.
                disintegratorResult.ProgramLeftovers.Add(leftoversHierarchicalModel);
                return false;
            }

            // This is also reached when the value or key no longer exists, or when the trash type
            // is neither a registry value nor a registry key.
            return false;
        }

        /// <summary>
        /// Each call climbs one level and recurses while each parent exists and is empty. For
        /// example, removing the last value of "...\Foo\Sub" deletes Sub, then Foo if it is now
        /// empty, and stops at the first ancestor that is not empty. Any exception ends the climb
        /// silently.
        /// </summary>
        private void TryDeleteParentIfEmpty(string path, LeftoversDisintegratorResult disintegratorResult)
        {
            try
            {
                var parentPath = GetParentPath(path);
                if (!string.IsNullOrEmpty(parentPath))
                {
                    if (RegistryHelper.RegistryKeyExists(parentPath))
                    {
                        if (RegistryHelper.RegistryKeyIsEmpty(parentPath))
                        {
                            DeleteKey(parentPath);
                            // Each removed parent is recorded as a new RegistryKey model built
                            // from the parent path, so the result includes keys the user never
                            // selected.
                            disintegratorResult.ProgramLeftovers.Add(new ProgramLeftoversHierarchicalModel(TrashType.RegistryKey, new LeftoverItemModel(parentPath, parentPath, false, null)));

                            Logging.LoggerBase<Logging.LoggersUm>.Current.LogInfo(
                                    $@"Removed: {parentPath}"
                                    );
                            TryDeleteParentIfEmpty(parentPath, disintegratorResult);
                        }
                    }
                }
            }
            catch { }
        }
    }
}
