/*
 * Runs a background listener that reads watched root folders from an XML settings file, logs in to
 * the server and reports a sync location for each qualifying directory, then scans auto-sync roots
 * for changed Excel files. Init fixes the order: read settings, report offline roots, log in, load
 * existing sync locations from the server, push local locations, then start pulling files. The
 * inherited _ended flag is checked between these steps so a stop request cuts the sequence short.
 * The base-class fields _listFolders and _files are shared by Init, UpdateWatchFoldersInServer and
 * GetFilesToSync.
 */
using DotNetUtils;
using WELRAREX.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using RestSharp;
using WELRAREX.PipeModels;
using LormeVio.Models;
using DRCommon;
using Ext = DotNetUtils.Extensions;

namespace WELRAREX.FileWatchers
{
    public class FileSystemEventsListenerService : FileSystemEventsListener
    {
        public override bool Init()
        {
            _ended = false;
            ReadWatchFoldersFromConfig();

            // Offline roots are only logged here, not removed; they stay in _listFolders and are
            // skipped later by the IsOnline filters in UpdateWatchFoldersInServer and
            // GetFilesToSync.
            CheckPermissionsAndFolderOnline().Where(b => !b.IsOnline).ToList().ForEach(k => LogHelper.Error("Folder " + k.FolderPath + " is not accessible."));

            // When no folder list was loaded, every server step is skipped and Init still reports
            // success.
            if (_listFolders != null)
            {
                if (_ended)
                {
                    return false;
                }
                LogHelper.Info("Init() -> Generating Root directories to update server.");
                LogHelper.Info("DoLogin");
                // Login is the one step whose failure makes Init return false; the other steps log
                // their errors and carry on.
                if (!DoLogin(int.MaxValue).Success)
                {
                    LogHelper.Error("Unable to login. Stopping");
                    return false;
                }
                LogHelper.Info("InitExistingSyncLocationsFromServer");
                // Runs before UpdateWatchFoldersInServer, which calls GetServerSyncLocation for
                // each directory while writing its config.
                InitExistingSyncLocationsFromServer();
                if (_ended)
                {
                    return false;
                }
                LogHelper.Info("UpdateWatchFoldersInServer");
                UpdateWatchFoldersInServer(_listFolders);
                if (_ended) { return false; }

                LogHelper.Info("InitSyncFilesFromServer");
                //Now we will just start the thread sync that will bring data from Server.
                InitFilesToWatchFromServer(null);
            }

            return true;
        }
        /// <summary>
        /// Matches only a root folder path exactly, ignoring case, so a subdirectory of a root
        /// returns false. Root paths were expanded and normalized on load, so the incoming path
        /// must be in the same form.
        /// </summary>
        protected override bool IsSettingsPath(string path)
        {
            foreach(var f in Folders)
            {
                if(String.Compare(f.FolderPath, path, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }
        public override bool TryAddLocalDirectory(string dir)
        {
            // The result of AddDirectories is not passed back; this method reports true in every
            // case.
            Retry.DoWithDelay((object param) =>
            {
                LogHelper.Info("TryAddLocalDirectory after delay " + dir);
                return AddDirectories(new HashSet<string> { dir });
            }, dir, DateUtils.Seconds30);// delay 30 seconds for sync file to be created
            return true;
        }
        protected override void AfterFoldersReconnect()
        {
            LogHelper.Info("AfterFoldersReconnect");
            // The login result is not checked here.
            DoLogin(int.MaxValue);
        }
        public override void UpdateWatchFoldersInServer(ConcurrentBag<FolderSettings> folders)
        {
            LogHelper.Info(string.Format("Collect local dirs or sub dirs. This operation might take a while. Root folders {0}. Please wait.", folders.Count));

            // Collects one entry per directory whose config was written, across all roots, and is
            // sent once at the end, even when some roots threw.
            var syncLocations = SetSyncLocations.NewObject(AppContext.MachineKey);
            int idx = 0;
            var onlineFolders = folders.Where(f => f.IsOnline).ToList();
            foreach (var f in onlineFolders)
            {
                try
                {
                    idx++;
                    // send message to UI
                    AppContext.NotifyAPI?.SendMessage(NotifyMessage.Create(Guid.NewGuid().ToString(), NotifyMessageType.OnRootFolder, Utils.SerializeJSON(f)), -1);
                    LogHelper.Info(string.Format("Root folder {0} of {1} {2}", idx, onlineFolders.Count, f.FolderPath));

                    var dirsPathsToUpdate = new List<string>();
                    // Auto-sync roots report the root itself plus, with subfolders on, every
                    // directory holding an Excel file. Other roots report only directories that
                    // already contain the ini file, searched recursively only when
                    // FolderIncludeSub is set.
                    if (f.AutoSync)
                    {
                        LogHelper.Debug(f.FolderPath + " is auto sync. Write config file.");
                        dirsPathsToUpdate.Add(f.FolderPath);
                        if (f.FolderIncludeSub)
                        {
                            LogHelper.Info("Root folder -> auto sync, getting full directories list. Please wait...");
                            // The final true asks for directories rather than files: those
                            // that hold a file matching the Excel wildcards.
                            dirsPathsToUpdate.AddRange(DirectoryUtils.GetFilesOrDirsRecursive(f.FolderPath, DirectoryUtils.WILDCARD, f.IncludeRegEx, f.ExcludeRegEx, true,
                                ExcelUtils.EXCEL_EXT_WILDCARDS, true, null, true)); //only folders (special excel folders included, but will exclude files down below)
                        }
                    }
                    else
                    {
                        LogHelper.Info("Root folder -> NONE auto sync, getting directories with ini files. Please wait...");
                        dirsPathsToUpdate.AddRange(DirectoryUtils.GetFilesOrDirsRecursive(f.FolderPath, DirectoryUtils.WILDCARD, f.IncludeRegEx, f.ExcludeRegEx, true,
                            new List<string> { AppContext.DrIniFile }, f.FolderIncludeSub, null, true));
                    }
                    LogHelper.Info(string.Format("Subfolders count={0}. Verifying ini files health. Please wait...", dirsPathsToUpdate.Count));
                    foreach (var dir in dirsPathsToUpdate)
                    {
                        try
                        {
                            LogHelper.Debug(string.Format("Init autoSync={0} config with {1}", f.AutoSync, dir));
                            // A null result skips the directory; an exception is logged as a
                            // warning and the loop goes on to the next directory, while the outer
                            // catch isolates failures per root.
                            var syncLocation = SyncFileConfig.WriteConfigFileForSyncLocationOrCreateNew(dir, f.AutoSync, GetServerSyncLocation(dir));
                            if (syncLocation == null)
                            {
                                LogHelper.Error("Can not initialize ini file for " + dir);
                                continue;
                            }
                            // The path is set to the local directory after the config call,
                            // whatever path the returned object held.
                            syncLocation.path = dir;
                            //we do not want to send folders that does not have a valid ini file, we check that abd write it up above
                            syncLocations.locations.Add(syncLocation);
                        }
                        catch (Exception ex)
                        {
                            ex.LogExceptionWarn(string.Format("Exception in AutoSync={0} WriteConfigFileForSyncLocationOrCreateNew {1}", f.AutoSync, dir));
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("Error in Folder -> SyncFile " + f.FolderPath);
                }
            }
            LogHelper.Info(string.Format("Adding directories to server total={0}. This might take a while. Please wait.", syncLocations.locations.Count));
            UpdateServerWithLocations(syncLocations);
        }
        void ReadWatchFoldersFromConfig()
        {
            // With int.MaxValue attempts 10 seconds apart, a missing or unreadable settings file
            // keeps this call retrying instead of letting Init fail. The lambda reports success
            // with true and failure with false.
            Retry.DoWithRetry(() =>
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<FolderSettings>));
                    LogHelper.Info("Reading config file " + AppContext.FolderSettings);
                    using (StreamReader sr = new StreamReader(AppContext.FolderSettings))
                    {
                        //Reading the User Watch folders data
                        List<FolderSettings> lstfolders = (List<FolderSettings>)serializer.Deserialize(sr);

                        //from List<Models.FolderSetting> to ConcurrentBag<FolderSetting>
                        _listFolders = new ConcurrentBag<FolderSettings>(lstfolders);

                        foreach (var folderSetting in _listFolders)
                        {
                            // Expands variables such as %USERPROFILE% before normalizing, so the
                            // stored path is the real directory used by later comparisons and
                            // scans.
                            folderSetting.FolderPath = DirectoryUtils.NormalizePath(Environment.ExpandEnvironmentVariables(folderSetting.FolderPath));
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("Error reading the folder settings file " + AppContext.FolderSettings);
                }
                return false;
            }, DateUtils.Seconds10, int.MaxValue, null);
        }
        public override bool PostInitSyncFilesFromServer()
        {
            return true;
        }
        /// <summary>
        /// The result object is shared by all attempts, so after failure it holds the details of
        /// the last attempt only. firstLogin keeps the server error log to one entry per call,
        /// however many attempts fail.
        /// </summary>
        public override LoginResult DoLogin(int retries)
        {
            var res = new LoginResult();
            bool firstLogin = true;
            if (!Retry.DoWithRetry(() =>
            {
                try
                {
                    var request = new RestRequest(AppContext.Urls.Login, Method.POST);
                    request.AddParameter(Utils.APPLICATION_JSON,
                            new JavaScriptSerializer().Serialize(new
                            {
                                machine_key = AppContext.MachineKey,
                                old_machine_key = AppContext.MachineKeyOld,
                                version = AppContext.Version,
                                hostname = AppContext.HostName,
                                device_type = AppContext.DeviceType,
                                device_info = "{\"sync_service\":true}",
                                mobile_info = "{}",
                            }), ParameterType.RequestBody);
                    var response = AppContext.RestClient.Execute(request);
                    if (!response.HttpIsNonEmptySuccess(System.Net.HttpStatusCode.OK))
                    {
                        // A 403 records the response body, other failures record the transport
                        // error message.
                        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        {
                            res.Details = string.Format("message={0} error={1}", response.StatusCode, response.Content);
                        }
                        else
                        {
                            res.Details = string.Format("message={0} error={1}", response.StatusCode, response.ErrorMessage);
                        }
                        res.Success = false;
                        LogHelper.Warn("Error in DoLogin code=" + res.Details);
                        if (firstLogin)
                        {
                            AppContext.LogsManager.Add(new ServerLog() { action = ServerLogs.ERROR_LOG, text = "Invalid credentials for Sync user " + res.Details });
                            firstLogin = false;
                        }
                        return false;
                    }
                    res.Details = null;
                    res.Success = true;
                    return true;
                }
                catch (Exception e)
                {
                    e.LogExceptionWarn("TryAgain: Error DoLogin");
                }
                return false;
            }, DateUtils.Seconds5, retries, idx =>
            {
                // Evaluates false only when the listener has ended and exactly one retry was
                // requested; with the int.MaxValue used by Init and AfterFoldersReconnect it
                // always evaluates true.
                return _ended == false || retries != 1;
            }))
            {
                // Failure is only logged; the caller still gets res with Success false.
                LogHelper.Error("Error DoLogin -> function failed.");
            }
            return res;
        }
        protected override bool IsRelevantDir(string dir)
        {
            return true;
        }

        /// <summary>
        /// Merges two sources: in-memory entries from non-auto-sync folders, and a disk scan of
        /// online auto-sync roots. Directories of accepted disk files are gathered and their ini
        /// files checked once the scan ends.
        /// </summary>
        protected override List<FileState> GetFilesToSync()
        {
            // 50 is only the starting capacity; the list grows as needed.
            List<FileState> res = new List<FileState>(50);

            // Case-insensitive so one directory seen with different casing is verified only once.
            var syncDirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            //for file watch directories we will look in memory for Dirty files that was not yet synced to server
            res.AddRange(GetFilesToSync(new ConcurrentDictionary<string, FileState>(_files.Where(f => !f.Value.AutoSyncFolder)), syncDirs));

            foreach (var f in _listFolders.Where(f => f.IsOnline))
            {
                try
                {
                    // Only auto-sync roots are scanned on disk; files under other roots come only
                    // from the in-memory entries above.
                    if (!f.AutoSync)
                    {
                        //for non-autosync folders, we don't need to check the files 
                        continue;
                    }
                    foreach (var p in DirectoryUtils.GetFilesOrDirsRecursive(f.FolderPath, DirectoryUtils.WILDCARD, f.IncludeRegEx, f.ExcludeRegEx, true, ExcelUtils.EXCEL_EXT_WILDCARDS, f.FolderIncludeSub, null, false)) //fetch excel files in special excel folders included
                    {
                        string name = Path.GetFileName(p);
                        //hidden folders starts with ~ and they will crash IniValidator.Validate
                        if (name.IsNullOrWhiteSpace() || name.StartsWith("~"))
                        {
                            continue; //ignore hidden folders
                        }
                        var lastWriteUtc = FileUtils.GetFileLastWriteUtc(p);
                        // Files whose last write time equals DateUtils.WinMinTimeUtc are skipped.
                        if (lastWriteUtc == DateUtils.WinMinTimeUtc)
                        {
                            continue;
                        }
                        // Files rejected by the local database check are neither queued nor used
                        // to pick directories for ini verification.
                        if (!IsValidFileFromLocalDB(p, lastWriteUtc))
                        {
                            continue;
                        }
                        syncDirs.Add(Path.GetDirectoryName(p));
                        // An unseen file is queued as a new auto-sync entry with no modified time
                        // recorded. A known file is queued only when its disk time differs from
                        // the stored one, and the stored time is updated in place: stored 10:00,
                        // disk 10:05 gives 10:05 and a queued entry, and the next scan with 10:05
                        // on both sides queues nothing.
                        if (!_files.ContainsKey(p))
                        {
                            res.Add(new FileState { FilePath = p, AutoSyncFolder = true });
                        }
                        else
                        {
                            var fileState = _files[p];
                            //update from disk because service might miss notification
                            if (lastWriteUtc != DateUtils.WinMinTimeUtc && fileState.FileModifiedUtc != lastWriteUtc)
                            {
                                fileState.FileModifiedUtc = lastWriteUtc;
                                res.Add(fileState);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error stops only the current root; other roots are still scanned and the
                    // ini check still runs.
                    ex.LogExceptionError("Error in Folder -> SyncFile " + f.FolderPath);
                }
            }
            //verify ini files for updated dirs (maybe we will miss some notifications)
            foreach (var dir in syncDirs)
            {
                VerifyIniFile(dir);
            }
            return res;
        }
    }

}
