/*
 * Deletes the checked file and folder leftovers of uninstalled programs, either on a background
 * task or inline. RemoveLeftovers passes a callback to each file-system item's RemoveLeftover, and
 * the callback sends every checked hierarchical model to Remove. Remove deletes one file or
 * directory and records it in the shared result; TryDeleteParentIfEmpty then climbs the path,
 * removing ancestors left empty. A failed deletion is logged and still recorded, with the reboot
 * flag set. Cancellation or any escaping error ends the run with an Interrupted or Error status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Modules.Logging.Loggers;
using Alvario.Modules.Uninstall.Data;
using Alvario.Modules.Uninstall.Explorer;
using Alvario.Modules.Uninstall.ProgramLeftovers;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    public class LeftoversFileSystemDisintegrator
    {
        public LeftoversFileSystemDisintegrator()
        {
        }

        public Task<LeftoversDisintegratorResult> Remove(List<ILeftoverItemHierarchicalModel> leftoverItems, CancellationToken cancellationToken)
        {
            // The token is checked only inside the loop and is not given to StartNew, so a token
            // cancelled beforehand still starts the task, which then stops at its first item as
            // Interrupted.
            return Task<LeftoversDisintegratorResult>.Factory.StartNew(() => this.RemoveLeftovers(leftoverItems, cancellationToken));
        }

        public LeftoversDisintegratorResult RemoveLeftovers(List<ILeftoverItemHierarchicalModel> leftoverItems, CancellationToken cancellationToken)
        {
            var disintegratorResult = new LeftoversDisintegratorResult();
            try
            {
                foreach (var leftoverItem in leftoverItems)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (leftoverItem.TrashType != Alvario.Infrastructure.Uninstall.Interfaces.TrashType.FileSystem)
                    {
                        continue;
                    }

                    leftoverItem.RemoveLeftover((item) =>
                    {
                        // This throw sits outside the inner try, so the inner catch cannot swallow
                        // cancellation; it leaves the callback instead of being logged as a failed
                        // item.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!(item is ProgramLeftoversHierarchicalModel programLeftoversHierarchicalModel))
                        {
                            return;
                        }
                        try
                        {
                            if (!item.IsChecked.HasValue || !item.IsChecked.Value)
                            {
                                return;
                            }

                            this.Remove(programLeftoversHierarchicalModel, disintegratorResult);
                        }
                        catch (Exception ex)
                        {
                            // One failed item is logged, and the walk moves on to the rest.
                            LoggerBase<LoggersUm>.Current.LogError("Cannot remove leftover item.", ex);
                            return;
                        } 
                    });                    
                }
            }
            catch
            {
                // Any exception that escapes ends the walk here. Only the token decides the
                // status, so an error raised after cancellation still reads Interrupted. Items
                // removed before the stop stay in the result.
                if (cancellationToken.IsCancellationRequested)
                {
                    disintegratorResult.TaskResult = TaskResult.Interrupted;
                    return disintegratorResult;
                }

                disintegratorResult.TaskResult = TaskResult.Error;
                return disintegratorResult;
            }

            // Reached only when the loop ran to its end. Single failed deletions were absorbed
            // earlier and do not change this status.
            disintegratorResult.TaskResult = TaskResult.Completed;
            return disintegratorResult;
        }

        /// <summary>
        /// Cuts the path at its last backslash: C:\Apps\Tool\a.log gives C:\Apps\Tool, and C:\Apps
        /// gives C:. A path with no backslash, or with one only at index 0 as in \x, gives null,
        /// which ends the upward climb.
        /// </summary>
        private string GetParentPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var endPosition = path.LastIndexOf('\\');
            if (endPosition > 0)
            {
                return path.Substring(0, endPosition);
            }

            return null;
        }

        /// <summary>
        /// Returns true when the item was deleted, or when it failed and was recorded. Returns
        /// false when the item is unchecked, already gone, or a trace folder that still has
        /// content.
        /// </summary>
        private bool Remove(ProgramLeftoversHierarchicalModel leftoversHierarchicalModel, LeftoversDisintegratorResult disintegratorResult)
        {
            if (!leftoversHierarchicalModel.IsChecked.HasValue || !leftoversHierarchicalModel.IsChecked.Value)
            {
                return false;
            }

            try
            {
                var traceMessageInfo = leftoversHierarchicalModel.Id.IsFromTrace ? "Trace verification. " : string.Empty;
                if (leftoversHierarchicalModel.TrashType == TrashType.File)
                {
                    var file = new FileInfo(leftoversHierarchicalModel.Id.Path);
                    if (file.Exists)
                    {
                        file.Delete();
                        LoggerBase<LoggersUm>.Current.LogInfo($"Removed file: {traceMessageInfo}'{leftoversHierarchicalModel.Id.Id}'");
                        disintegratorResult.ProgramLeftovers.Add(leftoversHierarchicalModel);
                        this.TryDeleteParentIfEmpty(leftoversHierarchicalModel.Id.Path, disintegratorResult);
                        return true;
                    }
                }

                if (leftoversHierarchicalModel.TrashType == TrashType.Folder)
                {
                    var directory = new DirectoryInfo(leftoversHierarchicalModel.Id.Path);
                    if (directory.Exists)
                    {
                        // Trace folders are deleted only when empty. Other folders go straight to
                        // the non-recursive Delete, so a folder with content throws IOException
                        // and lands in the catch below, which flags a reboot.
                        if ((!leftoversHierarchicalModel.Id.IsFromTrace) || (leftoversHierarchicalModel.Id.IsFromTrace && !directory.EnumerateFileSystemInfos().Any()))
                        {
                            directory.Delete();
                            LoggerBase<LoggersUm>.Current.LogInfo($"Removed directory: {traceMessageInfo}'{leftoversHierarchicalModel.Id.Id}'");
                            disintegratorResult.ProgramLeftovers.Add(leftoversHierarchicalModel);
                            this.TryDeleteParentIfEmpty(leftoversHierarchicalModel.Id.Path, disintegratorResult);
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Failures are logged at info level, and the item still joins the result with
                // RemoveAfterReboot set.
                var traceMessageInfo = leftoversHierarchicalModel.Id.IsFromTrace ? "Trace verification. " : string.Empty;
                switch (leftoversHierarchicalModel.TrashType)
                {
                    case TrashType.Folder:
                        LoggerBase<LoggersUm>.Current.LogInfo($"Cannot remove directory: {traceMessageInfo}'{leftoversHierarchicalModel.Id.Id}'. Bacause: {ex.Message}");                            
                        break;
                    case TrashType.File:
                        LoggerBase<LoggersUm>.Current.LogInfo($"Cannot remove file: {traceMessageInfo}'{leftoversHierarchicalModel.Id.Id}'. Bacause: {ex.Message}");
                        break;
                }

                disintegratorResult.RemoveAfterReboot = true;

                disintegratorResult.ProgramLeftovers.Add(leftoversHierarchicalModel);

                return true;
            }
                return false;
        }

        /// <summary>
        /// Climbs one level per call and recurses after each deletion. It stops at a forbidden
        /// folder, at a missing or non-empty parent, or at a path with no parent; any exception
        /// also stops it silently. Example: removing the last file in C:\Apps\Tool\Logs deletes
        /// Logs, then deletes Tool if it is now empty.
        /// </summary>
        private void TryDeleteParentIfEmpty(string path, LeftoversDisintegratorResult disintegratorResult)
        {
            try
            {
                var parent = this.GetParentPath(path);
                var forbiddenToUninstallDirectories = new ForbiddenToUninstallDirectoriesProvider();
                if (!string.IsNullOrEmpty(parent))
                {
                    if (forbiddenToUninstallDirectories.IsFolderForbidden(parent))
                    {
                        return;
                    }

                    if (!Directory.Exists(parent))
                    {
                        return;
                    }

                    if (Directory.EnumerateFileSystemEntries(parent).Count() != 0)
                    {
                        return;
                    }

                    var directory = new DirectoryInfo(parent);
                    directory.Delete();
                    // Each removed ancestor is recorded as a Folder item, so the result lists
                    // every directory the climb took away.
                    disintegratorResult.ProgramLeftovers.Add(new ProgramLeftoversHierarchicalModel(TrashType.Folder, new Alvario.Common.Uninstall.Leftovers.LeftoverItemModel(parent, parent, false, null)));
                    LoggerBase<LoggersUm>.Current.LogInfo($"Removed directory: {parent}");

                    this.TryDeleteParentIfEmpty(parent, disintegratorResult);
                }
            }
            catch
            {
            }
        }
    }
}
