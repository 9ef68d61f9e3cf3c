/*
 * Runs a classic uninstaller executable and waits until it and the processes traced from it have
 * exited. Two WMI watchers poll process creation and deletion every 500 ms. Their handlers and the
 * launching thread share a tree that maps process ids to a finished flag, guarded by one lock.
 * Creation events add any child whose parent is already tracked and reset the completion event;
 * deletion events mark ids as finished, and RefreshProcessesTreeStatus sets the event once no
 * tracked id is unfinished. The caller waits on that event for at most ten minutes, then stops the
 * watchers and releases the events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Win32Registry = Microsoft.Win32.Registry;

namespace Alvario.Modules.Uninstall.ApplicationUninstaller
{
    internal class UninstallerWin32 : ProgramUninstaller
    {
        private readonly object synchronizeObject;
        private IInstalledProgramModel currentInstalledProgramModel;
        private bool isWaitingForText;
        private Process mainProcess;
        /// <summary>
        /// Maps each tracked process id to whether it has exited. An id enters as false when it is
        /// launched, or when it is spawned by a tracked parent.
        /// </summary>
        private Dictionary<int, bool> processesTree;
        /// <summary>
        /// Set when every tracked process has finished or the tree is empty; reset whenever an
        /// unfinished id is seen.
        /// </summary>
        private ManualResetEvent processesTreeManualResetEvent;

        /// <summary>
        /// Set once the first creation event has been handled; the deletion handler waits on it
        /// before it touches the tree.
        /// </summary>
        private ManualResetEvent startProcessManualResetEvent;

        public UninstallerWin32(Action<string> onWaitedProcessChanged) : base(onWaitedProcessChanged)
        {
            this.synchronizeObject = new object();
        }

        protected override void ProcessProgramUninstallation(IInstalledProgramModel installedProgramModel)
        {
            this.currentInstalledProgramModel = installedProgramModel;

            lock (this.synchronizeObject)
            {
                // A fresh tree and no main process for each uninstall, so ids from an earlier run
                // never count.
                this.processesTree = new Dictionary<int, bool>();
                this.mainProcess = null;
            }

            this.processesTreeManualResetEvent = new ManualResetEvent(false);
            this.startProcessManualResetEvent = new ManualResetEvent(false);

            // If the uninstaller file carries a description, that description is shown now, and
            // process names are suppressed for the rest of the run.
            this.SetUninstallerDescriptionToWaitingForText(installedProgramModel.UninstallFileString);

            var createProcessWatcher = new ManagementEventWatcher(new WqlEventQuery("__InstanceCreationEvent", new System.TimeSpan(0, 0, 0, 0, 500), "TargetInstance ISA 'Win32_Process'"));
            createProcessWatcher.EventArrived += this.OnStartProcessWatchEventArrived;
            createProcessWatcher.Start();

            var deleteProcessWatcher = new ManagementEventWatcher(new WqlEventQuery("__InstanceDeletionEvent", new System.TimeSpan(0, 0, 0, 0, 500), "TargetInstance ISA 'Win32_Process'"));
            deleteProcessWatcher.EventArrived += this.OnStopProcessWatchEventArrived;
            deleteProcessWatcher.Start();

            this.ProcessProgramUninstalling();
            // The 3000 ms pause spans several 500 ms polling rounds, so events already raised can
            // reach the handlers before the tree is checked.
            Thread.Sleep(3000);
            this.RefreshProcessesTreeStatus();
            // 600000 ms is ten minutes; after that the method goes on even if tracked processes
            // are still running.
            this.processesTreeManualResetEvent.WaitOne(600000);

            createProcessWatcher.Stop();
            deleteProcessWatcher.Stop();

            this.processesTreeManualResetEvent?.Dispose();
            this.startProcessManualResetEvent?.Dispose();

            createProcessWatcher.Dispose();
            deleteProcessWatcher.Dispose();
            this.mainProcess?.Dispose();
        }

        /// <summary>
        /// A missing registry path means not installed. When the model's WindowsInstaller is 0, the
        /// key must still hold WindowsInstaller 0 and a non-blank DisplayVersion; otherwise only a
        /// DisplayIcon value is looked for. Registry.GetValue returns null for a missing key or
        /// value, so a removed key reads as not installed.
        /// </summary>
        protected override bool VerifyIfProgramIsInstalled(IInstalledProgramModel installedProgramModel)
        {
            if (string.IsNullOrEmpty(installedProgramModel.RegistryPath))
            {
                return false;
            }

            if (installedProgramModel.WindowsInstaller == "0")
            {
                var versionObj = Win32Registry.GetValue(installedProgramModel.RegistryPath, "DisplayVersion", null);
                var windowsInstallerObj = Win32Registry.GetValue(installedProgramModel.RegistryPath, "WindowsInstaller", null);
                if (versionObj != null && windowsInstallerObj != null)
                {
                    if (windowsInstallerObj.ToString() == "0")
                    {
                        if (!string.IsNullOrWhiteSpace(versionObj.ToString()))
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                return Win32Registry.GetValue(installedProgramModel.RegistryPath, "DisplayIcon", null) != null;
            }

            return false;
        }

        /// <summary>
        /// Handles one created process under the lock. Errors reading the event are swallowed, but
        /// the start event is still set and the tree is rechecked.
        /// </summary>
        private void OnStartProcessWatchEventArrived(object sender, EventArrivedEventArgs e)
        {
            lock (this.synchronizeObject)
            {
                try
                {
                    if (this.mainProcess != null)
                    {
                        if (!this.processesTree.ContainsKey(this.mainProcess.Id))
                        {
                            this.processesTree.Add(this.mainProcess.Id, false);
                            this.SetWaitingForText(this.mainProcess.ProcessName);
                        }
                    }

                    var newProcessId = System.Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value);
                    if (this.mainProcess != null)
                    {
                        if (newProcessId == this.mainProcess.Id)
                        {
                            this.SetWaitingForText(System.Convert.ToString(e.NewEvent.Properties["ProcessName"].Value));
                        }
                    }

                    // A process joins the tree only when its parent is tracked, so grandchildren
                    // are caught too. Example: uninstaller 100 spawns 204, and 204 spawns 318;
                    // both join as false and keep the completion event reset.
                    var parentProcessId = System.Convert.ToInt32(e.NewEvent.Properties["ParentProcessID"].Value);
                    if (this.processesTree.ContainsKey(parentProcessId) && !this.processesTree.ContainsKey(newProcessId))
                    {
                        this.processesTree.Add(newProcessId, false);
                        this.processesTreeManualResetEvent.Reset();
                        this.SetWaitingForText(System.Convert.ToString(e.NewEvent.Properties["ProcessName"].Value));
                    }
                }
                catch
                {
                }

                this.startProcessManualResetEvent.Set();
                this.RefreshProcessesTreeStatus();
            }
        }

        private void OnStopProcessWatchEventArrived(object sender, EventArrivedEventArgs e)
        {
            this.startProcessManualResetEvent.WaitOne();
            lock (this.synchronizeObject)
            {
                try
                {
                    var stoppedProcessId = System.Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value);

                    // The indexer adds an unknown id as finished, so exits of unrelated processes
                    // land in the tree but never hold the wait open.
                    this.processesTree[stoppedProcessId] = true;
                    this.RefreshProcessesTreeStatus();
                }
                catch
                {
                }
            }
        }

        private void ProcessProgramUninstalling()
        {
            try
            {
                // With no uninstaller file, nothing is launched and the event is set, so the later
                // wait returns at once.
                if (!File.Exists(this.currentInstalledProgramModel.UninstallFileString))
                {
                    this.processesTreeManualResetEvent.Set();
                    return;
                }

                var startProcessInfo = new ProcessStartInfo
                {
                    FileName = this.currentInstalledProgramModel.UninstallFileString,
                    Arguments = this.currentInstalledProgramModel.Arguments,
                    WindowStyle = ProcessWindowStyle.Normal
                };

                var process = new Process
                {
                    StartInfo = startProcessInfo
                };

                process.Start();

                // The id is added right after Start and before mainProcess is assigned, so
                // creation events that arrive early can already match children to it.
                lock (this.synchronizeObject)
                {
                    this.processesTree.Add(process.Id, false);
                }

                this.mainProcess = process;

                process.WaitForExit();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets the event if any tracked id is unfinished, otherwise sets it. Example: {100:
        /// true, 204: false} resets it; once 204 exits, every entry is true and the event is set.
        /// An empty tree also sets it.
        /// </summary>
        private void RefreshProcessesTreeStatus()
        {
            lock (this.synchronizeObject)
            {
                foreach (var processId in this.processesTree.Keys)
                {
                    if (this.processesTree[processId] == false)
                    {
                        this.processesTreeManualResetEvent.Reset();
                        return;
                    }
                }

                // Set under the lock, so a child that joins meanwhile keeps its reset.
                this.processesTreeManualResetEvent.Set();
            }
        }

        private void SetUninstallerDescriptionToWaitingForText(string uninstallString)
        {
            try
            {
                var description = FileVersionInfo.GetVersionInfo(uninstallString).FileDescription;
                // A non-blank description turns isWaitingForText on, which makes SetWaitingForText
                // ignore process names for this run.
                this.isWaitingForText = (!string.IsNullOrEmpty(description) && !string.IsNullOrWhiteSpace(description));
                if (!this.isWaitingForText)
                {
                    return;
                }

                this.RaiseWaitedProcessChanged(description);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reports a process name only when no file description was shown and the name is not
        /// blank.
        /// </summary>
        private void SetWaitingForText(string waitingForProcessName)
        {
            if (this.isWaitingForText || (string.IsNullOrEmpty(waitingForProcessName) || string.IsNullOrWhiteSpace(waitingForProcessName)))
            {
                return;
            }

            this.RaiseWaitedProcessChanged(waitingForProcessName);
        }
    }
}
