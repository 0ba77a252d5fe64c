/*
 * Watches the configured online folders with FileSystemWatcher instances and forwards their
 * create, change, rename, delete and error notifications to this class's events. Two timers run
 * beside the watchers, and neither overlaps itself: one compares each cached file's last write
 * time with the disk, and one asks the server for files to watch. Both timers report files through
 * FileChangedPolling. Start sets up the watchers and then the timers, End disposes the watchers
 * and stops the timers, and UpdateConnection drops watchers for folders that went offline and adds
 * watchers for folders that came back. All of these methods share _listFileSystemWatcher.
 */
using DotNetUtils;
using WELRAREX.Models;
using WELRAREX.PipeModels;
using DRCommon;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Timers;
namespace WELRAREX.FileWatchers
{
    /// <summary>
    /// This class listens to FileSystemEvents
    /// </summary>
    public abstract class FileSystemEventsListener : FileWatcherBase
    {

        /// <summary>
        /// Holds one watcher per watched folder. StartFileSystemWatcher adds entries and skips a
        /// folder whose path already has one, compared case-insensitively. StopWatching and
        /// StopWatchingOfflineFolders dispose and remove entries.
        /// </summary>
        private readonly List<FileSystemWatcher> _listFileSystemWatcher = new List<FileSystemWatcher>();
        /// <summary>
        /// The interval constants are static, so they are set before these instance initializers
        /// run: the server timer starts at 60000 ms and the local timer at 30000 ms.
        /// </summary>
        private readonly System.Timers.Timer _serverFilesSyncTimer = new System.Timers.Timer(DEFAULT_SERVER_POLLING_INTERVAL_MILLI);
        private readonly System.Timers.Timer _localFilesPollingTimer = new System.Timers.Timer(DEFAULT_FILES_POLLING_INTERVAL_MILLI);

        //default checks local files that changed once every 30 seconds
        private static int DEFAULT_FILES_POLLING_INTERVAL_MILLI = 30000;

        //default checks from server every minuit
        protected static int DEFAULT_SERVER_POLLING_INTERVAL_MILLI = 60000;

        protected static int FAST_SERVER_POLLING_INTERVAL_MILLI = 3000;

        /// <summary>
        /// These handlers are wired only into watchers created while the event already had
        /// subscribers. Handlers must therefore be attached before Start, UpdateConnection or
        /// ApplyConfigChange creates the watchers.
        /// </summary>
        public override event FileSystemEventHandler FileRenamed;
        public override event FileSystemEventHandler FileCreated;
        public override event FileSystemEventHandler FileChanged;
        public override event FileSystemEventHandler FileDeleted;

        public override event ErrorEventHandler FileWatchError;

        /// <summary>
        /// Raised once per file, both by the local last-write polling and by the server poll; the
        /// states raised by the server poll carry only FilePath.
        /// </summary>
        public override event EventHandler<FileState> FileChangedPolling;

        /// <summary>
        /// Every timer exception is swallowed. A failed read returns 0, and a failed write keeps
        /// the old interval; for example, System.Timers.Timer rejects an interval of 0 or less with
        /// an ArgumentException.
        /// </summary>
        public override int ServerPollingIntervalMilli
        {
            get
            {
                try
                {
                    return (int)_serverFilesSyncTimer.Interval;
                }
                catch (Exception) { }
                return 0;
            }
            set
            {
                try
                {
                    this._serverFilesSyncTimer.Interval = value;
                }
                catch (Exception) { }
            }
        }

        public override bool Start()
        {
            // Watchers are created first, so file events can arrive while the first polls below
            // are still running.
            StartFileSystemWatcher();

            // The first server poll runs synchronously on the caller's thread with null arguments,
            // before the timer's Elapsed handler is attached.
            OnUpdateFilesFromServerTimer(null, null);
            // AutoReset is off so that runs never overlap. Each handler restarts its own timer in
            // its finally block, unless End has run.
            _serverFilesSyncTimer.AutoReset = false;
            _serverFilesSyncTimer.Elapsed += OnUpdateFilesFromServerTimer;
            _serverFilesSyncTimer.Enabled = true;

            _localFilesPollingTimer.AutoReset = false;
            _localFilesPollingTimer.Elapsed += OnFilesPollingEvent;
            _localFilesPollingTimer.Enabled = true;
            // The first local poll also runs synchronously. Its finally block turns the timer off
            // and on again, so the first timed poll comes a full interval after this call.
            OnFilesPollingEvent(null, null);

            // Skipped when NotifyAPI is null; each message gets a fresh GUID as its id.
            AppContext.NotifyAPI?.SendMessage(NotifyMessage.Create(Guid.NewGuid().ToString(), NotifyMessageType.RESTART_ALL_WATCHERS));// restart all watchers on the system
            return true;
        }

        /// <summary>
        /// base.End runs first, then the watchers are disposed and the timers stopped. A handler
        /// that is already running still checks _ended in its finally block before it turns its
        /// timer back on.
        /// </summary>
        public override bool End()
        {
            base.End();
            StopWatching();
            _serverFilesSyncTimer?.Stop();
            _localFilesPollingTimer?.Stop();
            return true;
        }

        /// <summary>
        /// Raises FileChangedPolling synchronously for each entry in list order. An exception from
        /// a handler stops the remaining entries and propagates to the caller.
        /// </summary>
        private void CallFileChangedCallbacks(List<FileState> changes)
        {
            if (FileChangedPolling == null)
            {
                return;
            }
            foreach (FileState currectFileInPolling in changes)
            {
                FileChangedPolling?.Invoke(this, currectFileInPolling);
            }
        }
        /// <summary>
        /// returns a list of files that:
        /// a. are valid file to sync (not lock, is not a symbollic link for example)
        /// b. have changed since the last polling (keeps a memory cache of the last write times)
        /// </summary>
        /// <returns></returns>
        protected List<FileState> GetFilesToSync(ConcurrentDictionary<string, FileState> files, HashSet<string> uniqueDirectories)
        {
            List<FileState> filesThatNeedToBeSynced = new List<FileState>();
            // Each entry is handled on its own: an exception is logged under its key and the loop
            // goes on to the next file.
            foreach (var keyValue in files)
            {
                try
                {
                    if (!IsValidFileForSync(keyValue.Value.FilePath)) // until written otherwise continue               
                    {
                        continue;
                    }
                    var localLastWriteUtc = FileUtils.GetFileLastWriteUtc(keyValue.Value.FilePath);
                    // A returned time of WinMinTimeUtc is treated as a missing file. A cached time
                    // equal to the disk time means the file has not changed since the last poll.
                    if (localLastWriteUtc == DateUtils.WinMinTimeUtc || keyValue.Value.FileModifiedUtc == localLastWriteUtc)//file deleted or no change
                    {
                        continue; //file deleted or no change
                    }
                    // The cache is updated only after this check passes, so a rejected file keeps
                    // its old time and is checked again on every poll.
                    if (!IsValidFileFromLocalDB(keyValue.Value.FilePath, localLastWriteUtc))// until written otherwise continue
                    {
                        continue;
                    }

                    //update memory cache
                    keyValue.Value.FileModifiedUtc = localLastWriteUtc;
                    // The FileState is changed in place inside the dictionary, so the returned
                    // entries are the same objects the cache holds. Example: cached time 10:00 and
                    // disk time 10:05 make the cache 10:05 and return the file once; the next poll
                    // sees equal times and skips it.
                    filesThatNeedToBeSynced.Add(keyValue.Value);

                    // The caller's set gathers parent folders using the set's own comparer; three
                    // changed files spread over two folders add two entries.
                    uniqueDirectories.Add(Path.GetDirectoryName(keyValue.Value.FilePath));
                }
                catch (Exception e)
                {

                    e.LogExceptionError("Error in SyncFile " + keyValue.Key);
                }
            }
            if (filesThatNeedToBeSynced.Count > 0)
            {
                LogHelper.Info($"GetFilesToSync->Polling. Files Count={ filesThatNeedToBeSynced.Count}, Unique Dirs Count={ uniqueDirectories.Count}");
            }
            
            return filesThatNeedToBeSynced;
        }

        /// <summary>
        /// Passes the shared _files cache and a directory set that is thrown away; overrides can
        /// supply other dictionaries.
        /// </summary>
        protected virtual List<FileState> GetFilesToSync()
        {
            return GetFilesToSync(_files, new HashSet<string>());//never GC those filenames
        }


        /// <summary>
        /// Can be called again after a configuration or connection change. Existing watchers are
        /// left as they are, and only online folders that exist on disk and are not yet watched get
        /// a new one.
        /// </summary>
        private void StartFileSystemWatcher()
        {
            if (Folders == null)
            {
                return;
            }
            try
            {
                // The mutex is held for the whole loop and released in finally, even if creating a
                // watcher throws. The return on null Folders happens before the mutex is taken.
                _checkingPermissionsMutex.WaitOne();
                //now sync
                foreach (FolderSettings folder in Folders)
                {

                    if (!folder.IsOnline)
                    {
                        continue;
                    }
                    var otherListen = _listFileSystemWatcher.FirstOrDefault(a => string.Compare(a.Path, folder.FolderPath, StringComparison.InvariantCultureIgnoreCase) == 0);
                    if (otherListen != null)//this folder is already listening
                    {
                        continue;
                    }
                    var dirInfo = new DirectoryInfo(folder.FolderPath);
                    // A missing directory is skipped without logging; a later call adds its
                    // watcher once the directory exists.
                    if (!dirInfo.Exists)
                    {
                        continue;
                    }
                    // 65536 bytes is the 64 KB maximum that FileSystemWatcher accepts. A larger
                    // buffer makes an overflow, which is reported through the Error event, less
                    // likely during bursts of changes.
                    var fswatcher = new FileSystemWatcher
                    {
                        Path = folder.FolderPath,//all are same drive - so their folder ids are same
                        IncludeSubdirectories = folder.FolderIncludeSub,
                        InternalBufferSize = 65536,//max probably 
                        NotifyFilter = NotifyFilters.FileName
                        | NotifyFilters.DirectoryName//for delete folders  
                        | NotifyFilters.LastWrite
                    };

                    // Each forwarding lambda reads the event only when the watcher fires, and it
                    // passes the watcher itself as the sender.
                    if (FileCreated != null)
                    {
                        fswatcher.Created += (senderObj, fileSysArgs) =>
                        {
                            FileCreated(senderObj, fileSysArgs);
                        };
                    }

                    if (FileChanged != null)
                    {
                        fswatcher.Changed += (senderObj, fileSysArgs) =>
                        {
                            FileChanged(senderObj, fileSysArgs);
                        };
                    }

                    if (FileRenamed != null)
                    {
                        fswatcher.Renamed += (senderObj, fileSysArgs) =>
                        {
                            FileRenamed(senderObj, fileSysArgs);
                        };
                    }

                    if (FileWatchError != null)
                    {
                        fswatcher.Error += (senderObj, errorEventArgs) =>
                        {
                            FileWatchError(senderObj, errorEventArgs);
                        };
                    }

                    if (FileDeleted != null)
                    {
                        fswatcher.Deleted += (senderObj, fileSysArgs) =>
                        {
                            FileDeleted(senderObj, fileSysArgs);
                        };
                    }
                    // Raising is turned on only after every handler is attached, so no
                    // notification reaches a half-wired watcher.
                    fswatcher.EnableRaisingEvents = true;
                    _listFileSystemWatcher.Add(fswatcher);
                    LogHelper.Info("Starting to monitor files with extension (" + fswatcher.Filter + ") in the folder (" + fswatcher.Path + ")");
                }
            }
            finally
            {
                _checkingPermissionsMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Events are turned off before Dispose. Errors are logged and not rethrown, so one failing
        /// watcher does not stop StopWatching() from handling the rest.
        /// </summary>
        private void StopWatching(FileSystemWatcher fsw)
        {
            if (fsw == null)
            {
                return;
            }
            try
            {
                fsw.EnableRaisingEvents = false;
                LogHelper.Info("Stop monitoring files with extension (" + fsw.Filter + ") in the folder (" + fsw.Path + ")");
                fsw.Dispose();
              }
            catch (Exception ex)
            {
                LogHelper.Error("StopWatching (" + fsw.Filter + ") in the folder (" + fsw.Path + "), " + ex.Message);
            }
        }
        private void StopWatching()
        {
            if (_listFileSystemWatcher == null)
            {
                return;
            }
            foreach (FileSystemWatcher fsw in _listFileSystemWatcher)
            {
                StopWatching(fsw);
            }
            // The list is cleared after the loop, because removing items inside the foreach would
            // throw InvalidOperationException.
            _listFileSystemWatcher.Clear();
        }

        /// <summary>
        /// Does nothing while _enabledPolling is false or when no file has changed.
        /// </summary>
        private void TryPolling()
        {
            if (!_enabledPolling)
            {
                return;//only execute if locally files have changed
            }

            List<FileState> filesToSync = GetFilesToSync();
            if (filesToSync.Count == 0)
            {
                return;
            }

            LogHelper.Info($"TryPolling - Found {filesToSync.Count} files that changed/auto sync candidates.");

            CallFileChangedCallbacks(filesToSync);
        }

        private void OnFilesPollingEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            //if some logic takes more time then Interval, avoid calling this event again
            try
            {
                // The timer is turned off while the work runs and turned back on, even after an
                // exception, unless End has run.
                _localFilesPollingTimer.Enabled = false;
                // Exceptions from TryPolling are not caught here; the finally block still turns
                // the timer back on before they propagate.
                TryPolling();
            }
            finally
            {
                if (!_ended)
                {
                    _localFilesPollingTimer.Enabled = true;
                    _localFilesPollingTimer.Start();
                }
            }

        }

        /// <summary>
        /// Also called directly by Start and DoServerPollingNow, outside the timer.
        /// </summary>
        private void OnUpdateFilesFromServerTimer(object source, System.Timers.ElapsedEventArgs e)
        {
            //if some logic takes more time then Interval, avoid calling this event again
            try
            {
                if (!this._enabledPolling)
                {
                    return;
                }

                if (!IsLoggedIn())
                {
                    return;//no internet or no login available
                }
                // The early returns above happen before this line, but the finally block still
                // runs, so the timer keeps ticking while logged out or disabled, until End.
                _serverFilesSyncTimer.Enabled = false;
                List<string> filesToWatch = new List<string>();

                // InitFilesToWatchFromServer fills the list. Each path is raised as a new
                // FileState that holds only FilePath, so its FileModifiedUtc keeps its default
                // value.
                InitFilesToWatchFromServer(filesToWatch);

                foreach (string file in filesToWatch)
                {
                    LogHelper.Debug("Added file for change queue " + file);
                    FileChangedPolling?.Invoke(this, new FileState() { FilePath = file });
                }
            }
            finally
            {
                if (!_ended)
                {
                    _serverFilesSyncTimer.Enabled = true;
                    _serverFilesSyncTimer.Start();
                }
            }

        }


        public override bool UpdateConnection()
        {
            LogHelper.Debug("UpdateConnection");
            TryRestoreIniFiles();
            if (Folders == null)
            {
                return false;
            }

            // Takes a snapshot before CheckPermissionsAndFolderOnline updates IsOnline, so the two
            // states can be compared.
            List<FolderSettings> foldersOfflineBeforeUpdate = Folders.Where(f => !f.IsOnline).ToList();

            CheckPermissionsAndFolderOnline();
            StopWatchingOfflineFolders();

            // Picks the folders that were offline before and are online now. For example, offline
            // before {A, B} and still offline {B} gives {A}. Except compares items using
            // FolderSettings' Equals.
            List<FolderSettings> refreshedFolders = foldersOfflineBeforeUpdate.Except(Folders.Where(f => !f.IsOnline)).ToList();
            if (refreshedFolders.Any())//don't waste the following logic unless really needed..
            {
                LogHelper.Info($"{refreshedFolders.Count } folder(s) are online again.");
                // The server is told about these folders, then the local files are reconciled, and
                // only then do the folders get watchers and the reconnect hook runs.
                UpdateWatchFoldersInServer(new ConcurrentBag<FolderSettings>(refreshedFolders));
                AddOrRemoveLocalFiles();
                //long running task - start listening to new folders
                StartFileSystemWatcher();
                AfterFoldersReconnect();
            }
            // Returns false only when Folders is null, whether or not any folder came back.
            return true;

        }
        /// <summary>
        /// Creates the ini file only when the directory exists and the file is missing; an existing
        /// file is never overwritten here. Errors are logged with the path, which is empty if
        /// Path.Combine threw.
        /// </summary>
        protected void VerifyIniFile(string dir)
        {
            string filepath = "";
            try
            {
                filepath = Path.Combine(dir, AppContext.DrIniFile);
                if (Directory.Exists(dir))
                {
                    if (!File.Exists(filepath))
                    {
                        SyncFileConfig.WriteConfigFileForSyncLocationOrCreateNew(dir, false, GetServerSyncLocation(dir));
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("Error writing ini file " + filepath);
            }
        }


        /// <summary>
        /// Only watchers for folders that are now offline are disposed. Because they also leave the
        /// list, StartFileSystemWatcher can create a new watcher when the folder comes back.
        /// </summary>
        private void StopWatchingOfflineFolders()
        {
            LogHelper.Debug("StopWatchingOfflineFolders");
            foreach (var fld in Folders.Where(f => !f.IsOnline))
            {
                var folderWatcher = _listFileSystemWatcher.FirstOrDefault(b => b.Path == fld.FolderPath);
                if (folderWatcher != null)//should be null - synced, Folder could come back online, watch again immediately
                {
                    LogHelper.Info("Folder is not online. Stop watching " + folderWatcher.Path);
                    FileSystemWatcher watcherToRemove = _listFileSystemWatcher.FirstOrDefault(b => DirectoryUtils.IsSamePath(b.Path, fld.FolderPath));
                    StopWatching(watcherToRemove);
                    _listFileSystemWatcher.Remove(watcherToRemove);
                }
            }
        }
        /// <summary>
        /// Only adds watchers for online folders that have none yet; watchers for folders no longer
        /// configured are not removed here.
        /// </summary>
        public override void ApplyConfigChange()
        {
            this.StartFileSystemWatcher();
        }
        /// <summary>
        /// Watchers stay allocated with their events turned off, and each watcher's failure is
        /// ignored on its own. Both timers keep running, so local polling still reports changes
        /// made during the pause.
        /// </summary>
        public override void PauseWatching()
        {
            try
            {
                this._listFileSystemWatcher?.ForEach((x) => { try { x.EnableRaisingEvents = false; } catch { } });
            }
            catch
            {

            }
        }
        /// <summary>
        /// Runs synchronously on the caller's thread. When it gets past the login check it turns
        /// the server timer off and on, so the next timed poll comes a full interval later.
        /// </summary>
        public override void DoServerPollingNow()
        {
            LogHelper.Info($"Force polling.");
            OnUpdateFilesFromServerTimer(null, null);
        }

        /// <summary>
        /// Turns raising back on for every watcher still in the list, each failure ignored on its
        /// own.
        /// </summary>
        public override void ResumeWatching()
        {
            try
            {
                this._listFileSystemWatcher?.ForEach((x) => { try { x.EnableRaisingEvents = true; } catch { } });
            }
            catch
            {

            }
        }
    }
}
