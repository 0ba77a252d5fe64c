/*
 * Watches folders for file changes, adds every server directory as a folder entry, and copies the
 * server's sync locations into the shell extension's file map. Start runs the Explorer check once
 * and then on a 3 s timer. Each check lists the open shell windows and works out the paths each
 * one shows. It looks for the ini file in those paths and sets the server polling interval to fast
 * or default. When the ini file is found, the folder ID is stored against its directory in
 * _locationToPath, which GetLocationPath later reads.
 */
using Shell32;
using SHDocVw;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Timers;
using DRCommon;
using WELRAREX.Managers;
using WELRAREX.Models;
using System.Threading;
using DotNetUtils;

namespace WELRAREX.FileWatchers
{
    public class FileSystemEventsListenerApp : FileSystemEventsListener
    {
        /// <summary>
        /// Treats every directory as recursive; the argument is not looked at.
        /// </summary>
        protected override bool IsFolderWithRecursiveSettings(string directory)
        {
            return true;
        }

        /// <summary>
        /// Does nothing: no folder list is sent to the server from this listener.
        /// </summary>
        public override void UpdateWatchFoldersInServer(ConcurrentBag<FolderSettings> folders)
        {
        }

        /// <summary>
        /// Permissions are checked only while LastPermissionCheck has no value, so each folder is
        /// checked at most once after that value is set.
        /// </summary>
        protected override bool ShouldCheckPermissions(FolderSettings folder)
        {
            return !folder.LastPermissionCheck.HasValue;
        }
        /// <summary>
        /// Maps a FolderID read from an ini config to the directory it was found in, with keys
        /// compared ignoring case. The timer thread writes it in HasDrIni and GetLocationPath reads
        /// it, so a concurrent dictionary is used.
        /// </summary>
        private ConcurrentDictionary<string, string> _locationToPath = new ConcurrentDictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Adds an enabled, online, non-recursive FolderSettings for each key of _allDirectories
        /// that has no folder entry with the same path ignoring case. Example: with "C:\Data" in
        /// _allDirectories and "c:\data" already listed, nothing is added.
        /// </summary>
        public override bool PostInitSyncFilesFromServer()
        {
            // The drive list is read once before the loop, so every directory is classed as
            // network or local against the same drive list.
            DriveInfo[] dinfoAll = DriveInfo.GetDrives();

            foreach (var dir in _allDirectories.Keys)
            {
                if (!_listFolders.Any(a => a.FolderPath.CmpNoCase(dir)))
                {
                    bool isnetworkfolder = NetUtils.IsNetworkFolder(dinfoAll, dir);
                    _listFolders.Add(new FolderSettings()
                    {
                        IsOnline = true,
                        FolderEnabled = true,
                        FolderIncludeSub = false,
                        FolderPath = dir,
                        IsNetworkFolder = isnetworkfolder
                    });
                }
            }
            return true;
        }


        /// <summary>
        /// Records nothing and accepts any directory.
        /// </summary>
        public override bool TryAddLocalDirectory(string dir)
        {
            return true;
        }

        /// <summary>
        /// _ended is cleared first, because the detection tick switches its timer back on only
        /// while _ended is false. Sync locations are loaded before the files to watch.
        /// </summary>
        public override bool Init()
        {
            _ended = false;
            LogHelper.Info("InitExistingSyncLocationsFromServer");
            InitExistingSyncLocationsFromServer();
            LogHelper.Info("InitSyncFilesFromServer");
            InitFilesToWatchFromServer(null);
            return true;
        }

        public override bool Start()
        {
            // Runs one check at once, so the polling interval fits the current Explorer state
            // without waiting 3 s for the first tick.
            OnWindowsExplorerDetect(null, null);
            _windowsExplorerDetectorTimer.Elapsed += OnWindowsExplorerDetect;
            _windowsExplorerDetectorTimer.Enabled = true;

            return base.Start();
        }

        public override bool End()
        {
            // Stops further ticks. A tick that is already running still reaches its finally block
            // and turns the timer on again only if _ended is false.
            _windowsExplorerDetectorTimer?.Stop();
            return base.End();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so ticks and the direct call
        /// from Start can overlap. The mutex below keeps them in turn.
        /// </summary>
        private readonly System.Timers.Timer _windowsExplorerDetectorTimer = new System.Timers.Timer(3000);
        private readonly Mutex _windowsExplorerSyncMutex = new Mutex();

        private void OnWindowsExplorerDetect(object source, ElapsedEventArgs args)
        {
            // With dynamic polling off, the method returns before touching the timer, so the
            // interval is left as it is and ticks keep coming.
            if (!EnableDynamicPolling)
            {
                return;
            }

            try
            {
                // The timer is switched off before waiting so that ticks cannot pile up while a
                // slow shell scan runs. The finally block switches it back on unless End has run,
                // so the next check comes about 3 s after this one ends, not 3 s after it began.
                _windowsExplorerDetectorTimer.Enabled = false;
                _windowsExplorerSyncMutex.WaitOne();
                // Example: an Explorer window on a folder holding the ini file needs
                // FAST_SERVER_POLLING_INTERVAL_MILLI. If that is already the current value,
                // nothing is logged or set.
                int currentPollingInterval = ServerPollingIntervalMilli;
                bool hasOpenedForm = HasOpenedManagedExplorer();

                int requiredPollingInterval = hasOpenedForm
                    ? FAST_SERVER_POLLING_INTERVAL_MILLI
                    : DEFAULT_SERVER_POLLING_INTERVAL_MILLI;

                if (currentPollingInterval != requiredPollingInterval)
                {
                    LogHelper.Info($"Explorer is {(hasOpenedForm ? "opened" : "closed")} on managed directory and need to update the interval prev={currentPollingInterval} new={requiredPollingInterval}");
                    ServerPollingIntervalMilli = requiredPollingInterval;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("OnWindowsExplorerDetect err=" + ex.Message);
            }
            finally
            {
                _windowsExplorerSyncMutex.ReleaseMutex();
                _windowsExplorerDetectorTimer.Enabled = !_ended;
            }
        }

        protected override bool IsRelevantDir(string dir)
        {
            // Matches when dir equals a folder path, or lies under one. Both checks ignore case.
            return Folders.Any(b => b.FolderPath.CmpNoCase(dir) || dir.StartsWith(b.FolderPath.DirectoryEnsureBackslash(), StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Archived locations are removed from _allManagedFiles by GetKey. Other locations are
        /// added only when their key is absent, so an existing entry is never replaced. A failure
        /// on one location is logged and the loop moves on to the next.
        /// </summary>
        protected override bool InitFilesForShellExtension(ConcurrentBag<SyncLocation> syncLocations)
        {
            List<SyncLocation> addedSyncLocations = new List<SyncLocation>();
            List<SyncLocation> removedSyncLocations = new List<SyncLocation>();

            lock (_allManagedFiles)
            {
                int filesBefore = _allManagedFiles.Count;
                foreach (var syncLocation in syncLocations)
                {
                    try
                    {
                        // An archived location whose key is not in the map is not reported as
                        // disconnected.
                        if (syncLocation.is_archive)
                        {
                            LogHelper.Info($"Removing file={syncLocation.filename} path={syncLocation.path} from shell.");
                            SyncLocation removedSyncLocation;
                            _allManagedFiles.TryRemove(syncLocation.GetKey(), out removedSyncLocation);
                            if (removedSyncLocation != null)
                            {
                                removedSyncLocations.Add(removedSyncLocation);
                            }
                        }
                        else
                        {
                            LogHelper.Debug($"Add file={syncLocation.filename} path={syncLocation.path} to shell.");
                            // Example: if two locations in one batch share a key, the first is
                            // added and reported, and the second is skipped.
                            if (!_allManagedFiles.ContainsKey(syncLocation.GetKey()))
                            {
                                _allManagedFiles.AddOrUpdate(syncLocation.GetKey(), syncLocation, (key, oldValue) => { return syncLocation; });

                                addedSyncLocations.Add(syncLocation);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        e.LogExceptionWarn("InitFilesForShellExtension->syncLocations loop");
                    }
                }
                if ((removedSyncLocations.Count > 0) || (addedSyncLocations.Count > 0))
                {
                    LogHelper.Info($"InitFilesForShellExtension: Files before {filesBefore}, files after {_allManagedFiles.Count}");
                }
            }

            // The events are raised after the lock is released, so handlers do not run while
            // _allManagedFiles is locked. Connected is raised before disconnected.
            if (addedSyncLocations.Count > 0)
            {
                RaiseFileConnected(addedSyncLocations);
            }

            if (removedSyncLocations.Count > 0)
            {
                RaiseFileDisconnected(removedSyncLocations);
            }

            return true;
        }

        protected override void AfterFoldersReconnect()
        {
        }

        /// <summary>
        /// Returns true as soon as any Explorer shell window shows a path that holds the ini file.
        /// Returns false when the user is not logged in, when no window matches, or when listing
        /// the shell windows throws.
        /// </summary>
        private bool HasOpenedManagedExplorer()
        {
            bool result = false;
            try
            {
                if (!IsLoggedIn())
                {
                    return result;
                }
                ShellWindows shlWindows = new ShellWindows();

                foreach (dynamic shlWindow in shlWindows)
                {
                    InternetExplorer ie = null;
                    try
                    {
                        if (shlWindow == null)
                        {
                            continue;
                        }

                        // Shell windows that are not InternetExplorer objects are skipped.
                        ie = shlWindow as InternetExplorer;
                        if (ie == null)
                        {
                            continue;
                        }

                        if (StringUtils.IsNullOrWhiteSpace(ie.FullName))
                        {
                            LogHelper.Warn("FullName of explorer object is null.");
                            continue;
                        }

                        string fileName = Path.GetFileNameWithoutExtension(ie.FullName);
                        if (StringUtils.IsNullOrWhiteSpace(fileName))
                        {
                            LogHelper.Warn($"File name of explorer is {ie.FullName}");
                            continue;
                        }

                        // Compares the host executable's file name without its extension. Example:
                        // "C:\Windows\explorer.exe" gives "explorer".
                        if (fileName.CmpNoCase("explorer") || fileName.CmpNoCase("Windows Explorer"))
                        {
                            if (ie.Document == null)
                            {
                                LogHelper.Warn($"Document windows null {ie.FullName}");
                                continue;
                            }

                            HashSet<string> paths = new HashSet<string>();
                            IShellFolderViewDual2 svd = (IShellFolderViewDual2)ie.Document;
                            if (svd?.Folder?.Items() == null || svd.Folder.Items().Item() == null)
                            {
                                // It is documents folder etc. take the path from location url.
                                if (!string.IsNullOrWhiteSpace(ie.LocationURL))
                                {
                                    string path = new Uri(ie.LocationURL).LocalPath;
                                    if (!string.IsNullOrWhiteSpace(path))
                                    {
                                        paths.Add(path);
                                    }
                                }
                            }
                            else
                            {
                                // Resolves paths from the Path of the item returned by
                                // Items().Item(). A path beginning with "::" is expanded by
                                // GetShellFolderPaths; any other path is used as it is.
                                Folder folder = svd.Folder;
                                var firstSelectedDocument = folder.Items().Item();
                                string documentPath = firstSelectedDocument.Path;
                                paths = GetShellFolderPaths(folder, documentPath);
                            }

                            if (HasDrIni(paths))
                            {
                                result = true;
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        e.LogExceptionError($"Error getting Windows explorer object stack={e}");
                    }
                    finally
                    {
                        // Runs in finally, so each window's COM reference is released on continue,
                        // on break and after an error.
                        if (ie != null)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(ie);
                        }
                    }
                }
                if (shlWindows != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(shlWindows);
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("Error in ShellWindows");
            }

            return result;
        }

        /// <summary>
        /// Stops at the first path that holds the ini file and returns true, whether or not its
        /// config could be read. FolderID is mapped to the path only when GetConfig returns a
        /// config. If one path throws, the error is logged and the next path is tried.
        /// </summary>
        private bool HasDrIni(HashSet<string> physicalPaths)
        {
            foreach (var s in physicalPaths)
            {
                try
                {
                    if (File.Exists(Path.Combine(s, AppContext.DrIniFile)))
                    {
                        var config = SyncFileConfig.GetConfig(s);
                        if (config != null)
                        {
                            _locationToPath[config.FolderID] = s;
                        }
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warn($"HasDrIni error: path={s}, err={ex.Message}");
                }
            }
            return false;
        }

        /// <summary>
        /// A path beginning with "::" is opened through Shell.NameSpace. The result collects the
        /// parent directory of each item that is not an existing directory, for example
        /// "C:\Docs\a.txt" gives "C:\Docs". Any other path is returned as the only entry. An error
        /// gives whatever was collected before it.
        /// </summary>
        private HashSet<string> GetShellFolderPaths(Folder shellFolder, string virtualPath)
        {
            HashSet<string> result = new HashSet<string>();
            try
            {
                if (virtualPath.StartsWith("::"))
                {
                    // The shell object is reached through the folder's Application and called
                    // late-bound through dynamic.
                    dynamic shell = shellFolder.Application;
                    dynamic folder = shell.NameSpace(virtualPath ?? "");

                    if (folder == null)
                    {
                        return result;
                    }
                    foreach (dynamic folderItem in folder.Items())
                    {
                        string path = "";
                        try
                        {
                            path = folderItem.Path;
                            if (!Directory.Exists(path))
                            {
                                string directoryName = Path.GetDirectoryName(path);
                                if (!string.IsNullOrWhiteSpace(directoryName) && !result.Contains(directoryName))
                                {
                                    result.Add(directoryName);
                                }
                            }
                        }
                        catch (Exception fe)
                        {
                            // An item whose path cannot be read is logged and skipped, so the
                            // other items are still collected.
                            LogHelper.Debug($"Error getting virtual path={path}, err={fe.Message}");
                        }
                    }

                    return result;
                }
                result.Add(virtualPath);
            }
            catch (Exception e)
            {
                LogHelper.Error($"GetShellFolderPaths virtual path={virtualPath}, err={e.Message}");
            }

            return result;
        }

        /// <summary>
        /// Returns null for a location that HasDrIni has not recorded. Otherwise returns the
        /// directory last stored for that FolderID, matched ignoring case.
        /// </summary>
        protected override string GetLocationPath(string location)
        {
            if (!_locationToPath.ContainsKey(location))
            {
                return null;
            }
            return _locationToPath[location];
        }
    }
}
