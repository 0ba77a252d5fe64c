/*
 * Tracks local spreadsheet files against a sync server for a concrete watcher, which supplies the
 * file-system events, folder handling and polling interval. InitFilesToWatchFromServer polls the
 * server with the last sync and org stamps and merges the returned sync list into _allSyncFiles
 * under a lock. AddOrRemoveLocalFiles then makes _files match that list, and
 * FileConfigUpdatedFromServer is raised for newly added entries. A folder rename rewrites the
 * settings files under the new path, sends the new directories to the server in chunks, then
 * clears the sync state and stamps so the next poll starts from zero. End sets _ended, and every
 * retry loop here checks that flag to stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DotNetUtils;
using WELRAREX.Interfaces;
using WELRAREX.Models;
using DRCommon;
using LormeVio;
using LormeVio.DB;
using LormeVio.Models;
using RestSharp;
using System.Web.Script.Serialization;
using System.Security.Principal;
using WELRAREX.PipeModels;
using System.Net;

namespace WELRAREX.FileWatchers
{
    /// <summary>
    /// Holds the shared maps and server calls; derived watchers raise the file events and call the
    /// protected helpers.
    /// </summary>
    public abstract class FileWatcherBase : IFileWatcherProvider
    {
        /// <summary>
        /// Every configured folder, enabled or not; Folders filters to enabled ones, and End
        /// replaces the bag with an empty one.
        /// </summary>
        protected ConcurrentBag<FolderSettings> _listFolders = new ConcurrentBag<FolderSettings>();
	    /// <summary>
	    /// Watched files keyed by full path, compared ignoring case; rebuilt from _allSyncFiles by
	    /// AddOrRemoveLocalFiles.
	    /// </summary>
	    protected ConcurrentDictionary<string, FileState> _files = new ConcurrentDictionary<string, FileState>(StringComparer.InvariantCultureIgnoreCase);
	    /// <summary>
	    /// Used as a concurrent set of directory paths seen in the sync list; each value stored is
	    /// 1.
	    /// </summary>
	    protected ConcurrentDictionary<string, byte> _allDirectories = new ConcurrentDictionary<string, byte>(StringComparer.InvariantCultureIgnoreCase);
	    /// <summary>
	    /// Server sync list keyed by SyncLocation.GetKey(); also the lock object for the multi-step
	    /// updates in InitFilesToWatchFromServer, AddOrRemoveLocalFiles and ResetUpdateList.
	    /// </summary>
	    protected ConcurrentDictionary<string, SyncLocation> _allSyncFiles = new ConcurrentDictionary<string, SyncLocation>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Server-known directories keyed by path, filled by InitExistingSyncLocationsFromServer
        /// and searched by GetServerSyncLocation.
        /// </summary>
        protected ConcurrentDictionary<string, SyncLocation> _allServerDirectories = new ConcurrentDictionary<string, SyncLocation>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Deleted settings-file paths mapped to their UTC deletion time; TryRestoreIniFiles
        /// rewrites each one once it is older than 10 seconds.
        /// </summary>
        protected ConcurrentDictionary<string, DateTime> _deleteConfigFilesToRestore = new ConcurrentDictionary<string, DateTime>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Unlike the maps above, this one uses the default case-sensitive string comparer.
        /// </summary>
        protected ConcurrentDictionary<string, SyncLocation> _allManagedFiles = new ConcurrentDictionary<string, SyncLocation>();
        protected ConcurrentDictionary<string, string> _cachedFolderIds = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Set by End; the retry predicates (idx =&gt; !_ended) and the loops in AddDirectories and
        /// InitExistingSyncLocationsFromServer test it to stop early.
        /// </summary>
        protected bool _ended = false;
        /// <summary>
        /// Sent in every polling request and replaced by the server's value after each parsed
        /// response; End and ResetUpdateList reset it to 0.
        /// </summary>
        protected double _orgLastStamp = 0;
        protected double _syncLastStamp = 0;
        /// <summary>
        /// Serializes CheckPermissionsAndFolderOnline so two permission scans never overlap.
        /// </summary>
        protected Mutex _checkingPermissionsMutex = new Mutex(false);
        protected bool _enabledPolling = true;

        public abstract void PauseWatching();

        public abstract void ResumeWatching();

        public abstract void UpdateWatchFoldersInServer(ConcurrentBag<FolderSettings> folders);

        public abstract bool Init();

        public abstract bool TryAddLocalDirectory(string dir);

        public abstract bool PostInitSyncFilesFromServer();

        public abstract bool UpdateConnection();

        protected abstract bool IsRelevantDir(string dir);

        protected abstract void AfterFoldersReconnect();

        public event FileReportEventHandler FileDisconnectedFromServer;

        public event FileReportEventHandler FileConnectedFromServer;
        public event FileReportEventHandler FileConfigUpdatedFromServer;

        public IAppContext AppContext { get; set; }

        /// <summary>
        /// Returns null only when _listFolders is null; otherwise a new filtered list on every
        /// call.
        /// </summary>
        public List<FolderSettings> Folders
        {
            get
            {
                if (_listFolders == null)
                {
                    return null;
                }
                return _listFolders
                    .Where(f => f.FolderEnabled)
                    .ToList();
            }
        }

        public abstract event FileSystemEventHandler FileRenamed;
        public abstract event FileSystemEventHandler FileCreated;
        public abstract event FileSystemEventHandler FileChanged;
        public abstract event FileSystemEventHandler FileDeleted;

        public ConcurrentDictionary<string, SyncLocation> ManagedFiles
		{
			get { return _allManagedFiles; }
		}

		public ConcurrentDictionary<string, SyncLocation> ServerDirectories
		{
			get { return _allServerDirectories; }
		}

		public abstract event ErrorEventHandler FileWatchError;
        public abstract event EventHandler<FileState> FileChangedPolling;
	
		/// <summary>
		/// A list copy of the current FileState values, built on each read.
		/// </summary>
		public IList<FileState> Files { get { return _files.Values.ToList(); } }

		protected virtual string GetLocationPath(string location)
		{
			return null;
		}

		public virtual LoginResult DoLogin(int retries)
		{
			return new LoginResult();
		}

		protected virtual bool InitFilesForShellExtension(ConcurrentBag<SyncLocation> syncLocations)
		{
			return true;
		}

		/// <summary>
		/// Leaves _allSyncFiles and the server-directory map as they are; only the watched files,
		/// folders, pending restores and stamps are cleared.
		/// </summary>
		public virtual bool End()
		{
			LogHelper.Info("FileWatcherBase, start ending");
			_ended = true;
			_syncLastStamp = 0;
			_orgLastStamp = 0;
			_deleteConfigFilesToRestore.Clear();
			_listFolders = new ConcurrentBag<FolderSettings>();
			_files.Clear();
			return true;
		}

        public virtual bool Start()
		{
			return true;
		}

	    public abstract int ServerPollingIntervalMilli
	    {
	        get;
	        set;
	    }

	    public virtual void DoServerPollingNow()
        {
        }

        /// <summary>
        /// Requires both a config object and IsValidConfig; InitFilesToWatchFromServer sends
        /// nothing until this holds.
        /// </summary>
        protected bool IsLoggedIn()
		{
			return AppContext.ConfigSettings != null && AppContext.ConfigSettings.IsValidConfig();
		}

		public void PausePolling()
		{
			_enabledPolling = false;
		}

		public void ResumePolling()
		{
			_enabledPolling = true;
		}

	    public bool EnableDynamicPolling { get; set; } = true;

        /// <summary>
        /// Adds the sync files that are not watched yet to the watched files, and drops watched
        /// files that left the sync list.
        /// </summary>
        protected List<string> AddOrRemoveLocalFiles()
		{
			List<string> addedFiles = new List<string>();
			lock (_allSyncFiles)
			{
				// ToList fixes the set of stale keys before removing any; e.g. watched {a,b} with
				// sync paths {b,c} removes a.
				foreach (var fn in _files.Keys.Except(_allSyncFiles.Values.Select(s => s.FullPath), StringComparer.InvariantCultureIgnoreCase).ToList())
				{
					_files.TryRemove(fn, out _);
				}
				// Continuing the example, c is not watched yet, so it is added and returned; b is
				// left as it is.
				foreach (var s in _allSyncFiles.Values)
				{
                    var fn = s.FullPath;
                    if (!_files.ContainsKey(fn))
					{
						addedFiles.Add(fn);
						AddFile(fn, s.location, s.auto_sync);
					}	
				}
			}
			return addedFiles;
		}

		/// <summary>
		/// Overwrites any existing entry for the path, resetting its state with RecordModifiedUtc
		/// set to now.
		/// </summary>
		private void AddFile(string file, string folder, bool autoSync)
		{
			LogHelper.Debug($"Adding file watch for {file}, folder={folder} autoSync={autoSync}");
			_files[file] = new FileState
			{
				FilePath = file, FolderId = folder, RecordModifiedUtc = DateTime.UtcNow, AutoSyncFolder = autoSync
			};
		}

		/// <summary>
		/// Returns false without a request when there is no REST client or no valid config;
		/// addedFiles, when given, receives the paths newly watched.
		/// </summary>
		protected bool InitFilesToWatchFromServer(List<string> addedFiles = null)
		{
			if (AppContext.RestClient == null || !IsLoggedIn())
			{
				return false;
			}

			List<SyncLocation> filesSync = new List<SyncLocation>();
			IRestClient client = AppContext.RestClient;
			RestRequest request = new RestRequest(AppContext.Urls.SyncServicePolling, Method.POST);
			// With both stamps at 0, as after End or ResetUpdateList, the request carries zeros
			// instead of the last server stamps.
			request.AddParameter(Utils.APPLICATION_JSON, new JavaScriptSerializer().Serialize(new
			{
				sync_last_stamp = _syncLastStamp,
				org_last_stamp = _orgLastStamp,
				machine_id = AppContext.MachineKey
			}), ParameterType.RequestBody);			
			IRestResponse response = client.Execute(request);
			// On a failed or empty response the stamps are left unchanged, so the next poll
			// repeats the same request.
			if (!response.HttpIsNonEmptySuccess(HttpStatusCode.OK))
			{
				LogHelper.Warn($"Can't InitFilesToWatchFromServer {response.StatusCode} {response.ErrorMessage}");
				return false;
			}
			// The body is HTML-decoded before JSON parsing.
			var data = Utils.DeserializeJSON<SyncServicePollingResponse>(WebUtility.HtmlDecode(response.Content));

			// if we got anything actually relating to sync, report success so we don't spam the control server
			// i.e. don't run it again unless the control server gives us a good reason to. (200 is OK)
			bool syncDidSomething = false;
			
			// process 200 response code for sync list
			if (data.SyncResponseCode == (int) HttpStatusCode.OK)
            {
                syncDidSomething = true;
                lock (_allSyncFiles)
				{
					LogHelper.Info($"Got updated sync list from server (code 200). Count={data.SyncList.Count}, Total Before Count={_allSyncFiles.Count}");

                    foreach (var file in data.SyncList)
					{
						// Per-entry try, so one bad entry is logged and the rest of the list is
						// still processed.
						try
						{
							LogHelper.Debug($"Sync list file {file.filename}, archive={file.is_archive}");
							if (file.is_archive == false)
							{
								// Only keys not yet present are added and recorded in filesSync;
								// an entry whose key already exists keeps its old SyncLocation.
								if (!_allSyncFiles.ContainsKey(file.GetKey()))
								{
									_allSyncFiles.AddOrUpdate(file.GetKey(), file, (key, oldValue) => file);
									filesSync.Add(file);
								}
								// Directories are recorded for non-archived entries only and are
								// never removed here.
								if (!file.path.IsNullOrWhiteSpace() && !_allDirectories.ContainsKey(file.path))
								{
									_allDirectories.TryAdd(file.path, 1);
								}
							}
							else
							{
								// An archived entry removes the key from the sync list, and so
								// its entry in _files below; the directory in _allDirectories
								// stays.
								if (!_allSyncFiles.TryRemove(file.GetKey(), out _))
								{
									LogHelper.Warn($"Failed to remove the {file.filename} from all sync files");
								}
								else
								{
									LogHelper.Info($"Removed {file.filename} from sync.");
								}
							}
						}
						catch (Exception e)
						{
							e.LogExceptionWarn("Sync list file " + file.filename);
						}
					}
				}
			}

			// process 200 response code for org list
			if (data.OrgResponseCode == (int) HttpStatusCode.OK)
            {
                syncDidSomething = true;
				LogHelper.Info($"Got updated shell extension (code 200). Count={data.OrgList.Count}");
				InitFilesForShellExtension(data.OrgList);
			}

			// Stamps are taken from any parsed response, even when neither response code is 200.
			_orgLastStamp = data.OrgLastUpdateStamp;
			_syncLastStamp = data.SyncLastUpdateStamp;

            // Called after every parsed response, whether or not either list changed.
            this.PostInitSyncFilesFromServer();

            if (syncDidSomething)
			{
				// Adds watches for sync entries not yet in _files, and drops those of entries
				// removed above.
				var addFiles = AddOrRemoveLocalFiles();
				addedFiles?.AddRange(addFiles);
			}
			// Runs after every parsed response; the base implementation is empty.
			ApplyConfigChange();

			int count = filesSync.Count;
			// filesSync holds only keys newly added in this call, not archived removals; e.g.
			// 1,500 new keys log the long-operation message and one event lists all 1,500.
			if (count > 0)
			{
				var loggingMessage = count > 1000 ? $"Added new files from server Count={filesSync.Count}. This operation might take a long time. Please wait...." : $"Added new files from server Count={filesSync.Count}";
                LogHelper.Info(loggingMessage);
				SendUpdates(filesSync, FileConfigUpdatedFromServer);
			}
			return true;
		}

		/// <summary>
		/// Does nothing when nobody subscribed; exceptions thrown by subscribers are logged and not
		/// rethrown.
		/// </summary>
		private void SendUpdates(IList<SyncLocation> diff, FileReportEventHandler fileReportEventHandler)
		{
			if (fileReportEventHandler == null)
			{
				return;
			}

			if (diff.Any())
			{
				LogHelper.Info($"Some of the files have update - send event count={diff.Count}");
			}

			try
			{
				// FilePath is the bare filename when path is blank, else path joined with
				// filename, e.g. "Reports" and "a.xlsx" give "Reports\a.xlsx" on Windows.
				fileReportEventHandler(diff
					.Select(f => new FileReport
					{
						ResolvedDir = GetLocationPath(f.location),
						FolderId = f.location,
						FilePath = f.path.IsNullOrWhiteSpace() ? f.filename : Path.Combine(f.path, f.filename)
					})
					.ToList());
			}
			catch (Exception e)
			{
			    e.LogExceptionWarn("SendUpdates");
			}
		}

		/// <summary>
		/// True only for a path that ExcelUtils accepts as Excel and that is currently watched.
		/// </summary>
		public bool IsValidFileForSync(string filePath)
		{
			return ExcelUtils.IsExcelFile(filePath) && _files.ContainsKey(filePath);
		}

		public bool IsFileChanged(string fullPath, string oldFullPath)
		{
			// Treats a rename from a name with no extension or ".tmp" onto a watched Excel file as
			// a change, e.g. "Book1.tmp" to "Book1.xlsx"; the extension comparison is
			// case-sensitive, so ".TMP" does not match.
			return IsValidFileForSync(fullPath) && (!Path.HasExtension(oldFullPath) || Path.GetExtension(oldFullPath) == ".tmp");
		}

		public bool IsFileRenamed(string fullPath, string oldFullPath)
		{
			// A rename counts only when the old path was watched and the new one is still an Excel
			// file.
			return IsValidFileForSync(oldFullPath) && ExcelUtils.IsExcelFile(fullPath);
		}

		/// <summary>
		/// Rewrites every settings file under dir whose stored Directory differs (case-insensitive)
		/// from its actual folder. Only files named by DrIniFile are read. A failure on one file
		/// is logged and sets the result to false but the scan continues.
		/// </summary>
		public bool ReplaceConfigFilesPathsRecursive(string dir)
		{
			bool success = true;
			try
			{
				// Only files matching AppContext.DrIniFile are enumerated; the outer catch covers
				// a failure of the enumeration itself.
				foreach (var file in dir.GetFilesOrDirsRecursive(DirectoryUtils.WILDCARD, filePatterns: new List<string>() { AppContext.DrIniFile }))
				{
					try
					{
						var fileDirectory = Path.GetDirectoryName(file);
						SyncFileConfig cfg = FileUtils.GetAllFileText(file).DeserializeJSON<SyncFileConfig>();
						// Unchanged files are not rewritten, so a second run over the same tree
						// writes nothing.
						if (!cfg.Directory.CmpNoCase(fileDirectory))
						{
                            LogHelper.Info("Changing ini file directory from " + cfg.Directory + " to " + fileDirectory);
							cfg.Directory = fileDirectory;
							cfg.SaveToFile(file);
						}
					}
					catch (Exception e)
					{
					    e.LogExceptionError("Error querying/writing file " + file + " in ReplaceConfigFilesPathsRecursive");
						success = false;
					}
				}
			}
			catch (Exception e)
			{
			    e.LogExceptionError("Error querying/writing directory " + dir + " in ReplaceConfigFilesPathsRecursive");
				success = false;
			}
			return success;
		}

		private bool UpdateServerWithNewDirectories(string dir, bool includeSubFolders)
		{
            // The case-insensitive set holds dir plus, when includeSubFolders is true, every
            // subdirectory under it, with duplicates merged.
            HashSet<string> syncpaths = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase) { dir };
			if (includeSubFolders)
			{
				syncpaths.UnionWith(Directory.GetDirectories(dir, DirectoryUtils.WILDCARD, SearchOption.AllDirectories));
			}
		    return AddDirectories(syncpaths);
		}

		protected virtual bool IsSettingsPath(string path)
		{
			return false;
		}

		/// <summary>
		/// Returns the FolderIncludeSub of the first enabled folder whose backslash-terminated path
		/// occurs in directory, e.g. "C:\Data\" inside "C:\Data\Sub"; Contains here is
		/// case-sensitive, and no match gives false.
		/// </summary>
		protected virtual bool IsFolderWithRecursiveSettings(string directory)
		{
			foreach(var folder in Folders)
			{
				if (directory.Contains(folder.FolderPath.DirectoryEnsureBackslash()))
				{
					return folder.FolderIncludeSub;
				}
			}
			return false;
		}

		/// <summary>
		/// A settings path only logs an error and continues; an unmanaged directory or any
		/// exception returns false, which makes RenameFolder stop.
		/// </summary>
		private bool PreRenameFolder(string oldDirectory, string newDirectory)
		{
		    try
			{	
				LogHelper.Info($"PreRenameFolder {oldDirectory},{newDirectory}");
				if (IsSettingsPath(oldDirectory))
				{
					LogHelper.Error($"Renaming root directory, {oldDirectory}. The service will not function properly.");
				}

				if (!IsRelevantDir(oldDirectory))
				{
					LogHelper.Info($"Directory {oldDirectory} not managed");
					return false;
				}

				return ReplaceConfigFilesPathsRecursive(newDirectory);
			}
			catch (Exception e)
			{
				LogHelper.Error("PreRenameFolder old={0} new={1} {2}", oldDirectory, newDirectory, e.Message);
			}
			return false;
		}

		/// <summary>
		/// Returns true when both steps succeed.
		/// </summary>
		public bool RenameFolder(string oldDirectory, string newDirectory)
		{
			LogHelper.Info($"RenameFolder old={oldDirectory} new={newDirectory}");
			if (!PreRenameFolder(oldDirectory, newDirectory))
			{
				LogHelper.Error($"PreRenameFail old={oldDirectory} new={newDirectory}");
				return false;
			}
			if (!DoRenameFolder(oldDirectory, newDirectory))
			{
				LogHelper.Error($"DoRenameFolder old={oldDirectory} new={newDirectory}");
				return false;
			}

			ResetUpdateList();
			return true;
		}

		/// <summary>
		/// Clearing both maps and zeroing the stamps makes the next InitFilesToWatchFromServer send
		/// zero stamps and rebuild _files from what the server returns.
		/// </summary>
		private void ResetUpdateList()
		{
			try
			{
				lock (_allSyncFiles)
				{
					_allSyncFiles.Clear();
				}
				_files.Clear();
				_syncLastStamp = 0;
				_orgLastStamp = 0;
			}
			catch (Exception e)
			{
			    e.LogExceptionError("Fail to ResetUpdateList.");
			}
		}

		protected virtual bool DoRenameFolder(string oldDirectory, string newDirectory)
		{
			LogHelper.Info("Adding new directory " + newDirectory);
			// Whether subfolders are sent depends on the recursion setting of the folder that
			// contained the old directory.
			if (!UpdateServerWithNewDirectories(newDirectory, IsFolderWithRecursiveSettings(oldDirectory)))
			{
				LogHelper.Error("Error updating with new directory " + newDirectory);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Pairs a newly seen file with exactly one watched file of the same name marked deleted
		/// less than 10 seconds ago, treating the pair as a move on the server.
		/// </summary>
		public bool TryAddDeletedFile(string file)
		{
			var writeTimeUtc = FileUtils.GetFileLastWriteUtc(file);
			var fn = Path.GetFileName(file);
			LogHelper.Info($"Added file name {file}, last change={writeTimeUtc}");

			// Name matching uses == and so is case-sensitive; e.g. "C:\A\r.xlsx" marked deleted
			// and "C:\B\r.xlsx" seen 3 seconds later match.
			var filesWithSameName = _files
				.Where(b =>
					b.Value.DeletedDate.HasValue &&
					(DateTime.UtcNow - b.Value.DeletedDate.Value).TotalSeconds < 10 && Path.GetFileName(b.Value.FilePath) == fn)
				.Select(b => b.Value)
				.ToList();
			// Zero or several candidates return false, so an ambiguous name never triggers a
			// server rename.
			int foundCount = filesWithSameName.Count;
			if (foundCount == 0)
			{
				LogHelper.Info($"No file names are deleted, not adding the new file");
				return false;
			}
			if (foundCount > 1)
			{
				LogHelper.Info($"Too many deleted files {foundCount}.");
				return false;
			}
			LogHelper.Info($"Found a file to rename {filesWithSameName[0].FilePath}, deleted at {filesWithSameName[0].DeletedDate}");

			// A failed server rename is only logged; the method still returns true once a
			// candidate was found.
			if (!RenameFileBox(filesWithSameName[0].FilePath, file))
			{
				LogHelper.Error($"Failed to move {filesWithSameName[0].FilePath} to {file}");
			}

			return true;
		}

		public IList<string> GetFilesUnderDirectory(string dir)
		{
			return dir.GetFilesUnderDirectory(_files.Keys.ToList());
		}

		/// <summary>
		/// Both the old and new directories must have a settings file with a FolderID; only a 200
		/// response counts as success.
		/// </summary>
		public bool RenameFileBox(string oldname, string newname)
		{
		    try
			{
			    var oldCfg = SyncFileConfig.GetConfig(Path.GetDirectoryName(oldname));
				if (oldCfg == null || string.IsNullOrWhiteSpace(oldCfg.FolderID))
				{
					LogHelper.Warn("RenameFileBox: Error getting config for " + oldname);
					return false;
				}
				var newCfg = SyncFileConfig.GetConfig(Path.GetDirectoryName(newname));
				if (newCfg == null || string.IsNullOrWhiteSpace(newCfg.FolderID))
				{
					LogHelper.Warn("RenameFileBox: Error getting config for " + newname);
					return false;
				}

				// Passes DateUtils.Seconds5 and 10 to Retry.DoWithRetry, with !_ended as its
				// continue check; the result is that of the retry.
				return Retry.DoWithRetry(() =>
				{
					LogHelper.Info($"Start renaming file on server old={oldname}, new={newname}, oldlocation={oldCfg.FolderID}, newlocation={newCfg.FolderID}");
					RestRequest requestRename = new RestRequest(AppContext.Urls.RenameFilebox, Method.PUT);
					var renameLocationJson = new
					{
						oldlocation = oldCfg.FolderID,
						newlocation = newCfg.FolderID,
						machine_id = AppContext.MachineKey,
						newname = newname.GetFileNameOnly(),
						oldname = oldname.GetFileNameOnly()
					};
					requestRename.AddParameter(Utils.APPLICATION_JSON, new JavaScriptSerializer()
						  .Serialize(renameLocationJson),
						  ParameterType.RequestBody);
					IRestResponse responseRename = AppContext.RestClient.Execute(requestRename);
					if (responseRename.StatusCode != HttpStatusCode.OK)
					{
						LogHelper.Error($"Error renaming {oldname}. {responseRename.StatusCode}. {responseRename.Content}");
						return false;
					}
					LogHelper.Info($"File renamed on server from old={oldname}, new={newname}");
					return true;
				}, DateUtils.Seconds5, 10, idx => !_ended);
			}
			catch (Exception e)
			{
			    e.LogExceptionError("Error in RenameFileBox");
			}
			return false;
		}

		/// <summary>
		/// The entry stays in _files with a DeletedDate so TryAddDeletedFile can later find it.
		/// </summary>
		public bool AddToMovedDeleted(string file)
		{
			if (!_files.ContainsKey(file))
			{
				return false;
			}
			_files[file].DeletedDate = DateTime.UtcNow;

			return true;
		}

	    public virtual void ApplyConfigChange()
	    {
	    }

	    /// <summary>
	    /// A folder never checked is always checked; a local folder is checked only once; a network
	    /// folder is checked again once more than 10 minutes have passed, e.g. 11 minutes gives
	    /// true and 9 gives false.
	    /// </summary>
	    protected virtual bool ShouldCheckPermissions(FolderSettings folder)
		{
			if (folder.LastPermissionCheck.HasValue)
			{
				if (folder.IsNetworkFolder)
				{
					return (DateTime.UtcNow - folder.LastPermissionCheck).Value.TotalMinutes > 10;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Removing entries while iterating is allowed on a ConcurrentDictionary; this method
		/// always returns true.
		/// </summary>
		protected bool TryRestoreIniFiles()
		{
			DateTime dateTimeUtc = DateTime.UtcNow;
			foreach (var file in _deleteConfigFilesToRestore)
			{
				try
				{
					var dir = Path.GetDirectoryName(file.Key);
					// A path whose directory no longer exists is dropped rather than restored.
					if (!Directory.Exists(dir))
					{
						LogHelper.Info($"NOT Restoring the ini file {dir}");
						_deleteConfigFilesToRestore.TryRemove(file.Key, out _);
						continue;
					}
					// E.g. deleted 12 seconds ago is rewritten from the server sync location and
					// dropped; 4 seconds ago stays for a later call.
					if ((dateTimeUtc - file.Value).TotalSeconds > 10)
					{
						LogHelper.Info($"Restoring the ini file {dir}");
						SyncFileConfig.WriteIniFromSyncLocation(dir, false, this.GetServerSyncLocation(dir));
						_deleteConfigFilesToRestore.TryRemove(file.Key, out _);
					}
				}
				catch (Exception e)
				{
				    e.LogExceptionError("Error restoring ini file " + file.Key);
				}
			}
			return true;
		}

		public bool AddToDeletedConfigFiles(string file)
		{
			try
			{
				var dateTimeUtc = DateTime.UtcNow;
				LogHelper.Info("Adding " + file + " to deleteConfigFilesToRestore");
				// A repeated deletion overwrites the time, so the 10-second wait starts again.
				_deleteConfigFilesToRestore.AddOrUpdate(file, dateTimeUtc, (key, oldValue) => dateTimeUtc);
				return true;
			}
			catch (Exception e)
			{
			    e.LogExceptionWarn("Error in AddToDeletedConfigFiles");
			}
			return false;
		}

		/// <summary>
		/// Only files already watched are updated; an unknown path returns false and changes
		/// nothing.
		/// </summary>
		public bool CommitFile(string file, DateTime lastWriteUtc, int docId, DateTime recordModifiedUtc)
		{
			try
			{
				if (!_files.ContainsKey(file))
				{
					return false;
				}
				LogHelper.Info($"Commiting {file} {lastWriteUtc}");
                _files[file].FileModifiedUtc = lastWriteUtc;
				_files[file].RecordModifiedUtc = recordModifiedUtc;
				_files[file].DocumentId = docId;
                
				return true;
			}
			catch (Exception e)
			{
			    e.LogExceptionError("Error commiting file " + file);
			}
			return false;
		}

		/// <summary>
		/// An empty list returns false; otherwise the locations are sent in chunks of 400, each
		/// needing a 201 response.
		/// </summary>
		protected bool UpdateServerWithLocations(SetSyncLocations locations)
		{
		    if (!locations.locations.Any())
			{
				return false;
			}
			try
			{
				int iteration = 0;
				int chunkSize = 400;

				SetSyncLocations locationsToSend = new SetSyncLocations { machine_id = locations.machine_id };

				while (true)
				{
					// E.g. 1,000 locations give chunks 0-399, 400-799 and 800-999; iteration 3
					// yields an empty chunk and ends the loop with true.
					locationsToSend.locations = locations.locations.Skip(iteration * chunkSize).Take(chunkSize).ToList();

					if (!locationsToSend.locations.Any())
					{
						break;
					}

					HttpStatusCode httpResponseCode = HttpStatusCode.OK;
					var afterSendToServerSucc = Retry.DoWithRetry(() =>
					{
						var serializedLoc = Utils.SerializeJSON(locationsToSend);
                        LogHelper.Info($"Updating server with new locations batch={iteration}, chunk={chunkSize}");
						LogHelper.Info($"Updating server with new locations are " + serializedLoc);
						RestRequest request = new RestRequest(AppContext.Urls.SetSyncLocations, Method.POST);
						request.AddParameter(Utils.APPLICATION_JSON, serializedLoc, ParameterType.RequestBody);
						// Each chunk request may take up to five minutes for both connection and
						// read/write.
						request.Timeout = DateUtils.MillisecondsIn5Minutes;
						request.ReadWriteTimeout = DateUtils.MillisecondsIn5Minutes;

						IRestResponse response = AppContext.RestClient.Execute(request);
						httpResponseCode = response.StatusCode;
						if (!response.HttpIsNonEmptySuccess(HttpStatusCode.Created))
						{
							LogHelper.Error($"Error updating directories {response.StatusCode}");
							return false;
						}
						// iteration only advances on success, so a failed chunk is resent by the
						// retry.
						iteration++;
						return true;
					}, DateUtils.Seconds10, 5, idx => !_ended);

					// A chunk that failed all retries, or was stopped by End, is reported to the
					// server log and ends the sending.
					if (!afterSendToServerSucc)
					{
						AppContext.LogsManager?.Add(new ServerLog { action = ServerLogs.ERROR_LOG, text = $"/api/documents/locations error. (POST). code={httpResponseCode}" });
						return false;
					}
				}

				return true;
			}
			catch (Exception e)
			{
			    e.LogExceptionError("Error in UpdateServerWithLocations");
			}
			return false;
		}

		/// <summary>
		/// Directories whose settings file cannot be initialised are skipped; stopping on _ended
		/// still sends what was collected so far.
		/// </summary>
		protected virtual bool AddDirectories(HashSet<string> dirs)
		{
            LogHelper.Info($"Adding directories (creating/verifying *.ini files) total={dirs.Count}. This might take a while. Please wait.");
            
            var locations = SetSyncLocations.NewObject(AppContext.MachineKey);
			foreach (var dir in dirs)
			{
				if (_ended)
				{
					LogHelper.Info($"AddDirectories -> ending");
					break;
				}
				// One progress message per directory, sent only when a NotifyAPI is set.
				AppContext.NotifyAPI?.SendMessage(NotifyMessage.Create(
					Guid.NewGuid().ToString(),
					NotifyMessageType.AddFolderProcess, new FolderSettings { FolderPath = dir }.SerializeJSON()));
				SyncLocation config = SyncFileConfig.TryInitConfigFileAsLocation(dir);

				if (config != null)
				{
					config.path = dir;
					LogHelper.Debug("Adding " + dir + " to locations for server update");
					locations.locations.Add(config);
				}
			}
            LogHelper.Info($"AddDirectories -> Added {locations.locations.Count} directories. Updating server, Please wait.");
            return UpdateServerWithLocations(locations);
		}

		public IList<FolderSettings> CheckPermissionsAndFolderOnline()
		{
			List<FolderSettings> folderSettings = new List<FolderSettings>();
			try
			{
                // Acquired inside the try, so the finally releases it even on the early return
                // when Folders is null.
                _checkingPermissionsMutex.WaitOne();
                if (Folders == null)
				{
					LogHelper.Warn("There are no valid folders.");
					return folderSettings;
				}
				Folders.ForEach(f => f.IsOnline = false);
				try
				{
					foreach (var w in Folders)
					{
						try
						{
							// Existence is tested first; only folders that exist and are due a
							// check get the writability test.
							w.IsOnline = Directory.Exists(w.FolderPath);
							if (w.IsOnline && ShouldCheckPermissions(w))
							{
								w.IsOnline = DirectoryUtils.IsDirectoryWritable(w.FolderPath);
								w.LastPermissionCheck = DateTime.UtcNow;
							}
							if (!w.IsOnline)
							{
								LogHelper.Debug("Error in permissions/path not found for " + w.FolderPath);
							}

							// The returned list holds new FolderSettings objects with only these
							// three fields copied.
							folderSettings.Add(new FolderSettings
							{
								FolderEnabled = w.FolderEnabled,
								IsOnline = w.IsOnline,
								FolderPath = w.FolderPath
							});
						}
						catch (Exception e)
						{
						    e.LogExceptionError("Error Watching folder " + w.FolderPath);
						}
					}
				}
				catch (Exception e)
				{
				    e.LogExceptionError("Error in CheckPermissions");
				}
			}
			finally
			{
                _checkingPermissionsMutex.ReleaseMutex();
            }
			return folderSettings;
		}

		protected void RaiseFileConnected(List<SyncLocation> files)
        {
            SendUpdates(files, FileConnectedFromServer);
        }

        protected void RaiseFileDisconnected(List<SyncLocation> files)
		{
			SendUpdates(files, FileDisconnectedFromServer);
		}

		/// <summary>
		/// Returns null when the directory has no usable config, when no attempt succeeds, or on an
		/// exception.
		/// </summary>
		public string GetPhysicalLocationPassword(string fileName)
		{
			try
			{
				string pswrd = null;
				var cfg = SyncFileConfig.GetConfig(Path.GetDirectoryName(fileName));
				if (cfg == null || string.IsNullOrWhiteSpace(cfg.FolderID))
				{
					LogHelper.Warn("GetPhysicalLocationPassword: Error getting config for " + fileName);
					return pswrd;
				}

				// The result of the retry is not checked; pswrd stays null unless an attempt got a
				// 200 response.
				Retry.DoWithRetry(() =>
				{
					LogHelper.Info($"Start getting pswrd from server file={fileName} location={cfg.FolderID}");
					RestRequest passwordRequest = new RestRequest(AppContext.Urls.GetPassword, Method.POST);
					var passwordRequestJson = new
					{
						location = cfg.FolderID,
						path = fileName.GetFileNameOnly()
					};
					passwordRequest.AddParameter(Utils.APPLICATION_JSON, new JavaScriptSerializer()
						  .Serialize(passwordRequestJson),
						  ParameterType.RequestBody);
					IRestResponse passwordResponse = AppContext.RestClient.Execute(passwordRequest);

					if (passwordResponse.StatusCode != HttpStatusCode.OK)
					{
						LogHelper.Error($"Error getting password {passwordResponse.StatusCode} err={passwordResponse.Content}");
						return false;
					}
					pswrd = Utils.DeserializeJSON<PasswordResponse>(WebUtility.HtmlDecode(passwordResponse.Content)).passwd;
					LogHelper.Info("Got pswrd from server from " + fileName);
					return true;
				}, DateUtils.Seconds5, 10, idx => !_ended);

				return pswrd;
			}
			catch (Exception e)
			{
				LogHelper.Error("Error in GetPhysicalLocationPassword " + e.Message);
			}
			return null;
		}

		/// <summary>
		/// Scans every configured folder, disabled ones included, since it reads _listFolders
		/// rather than Folders.
		/// </summary>
		public IList<string> GetFoldersRecursiveErrors()
		{
            List<string> errors = new List<string>();
            if (_listFolders == null)
			{
				return errors;
			}
            foreach (FolderSettings folder in _listFolders)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(folder.FolderPath))
                    {
                        continue;
                    }

                    List<string> collectedDirs = new List<string>();
                    try
                    {
                        LogHelper.Info("Start Scan " + folder.FolderPath);
                        // If the scan throws, collectedDirs stays empty and the two checks below
                        // find nothing for that folder.
                        collectedDirs = DirectoryUtils.GetFilesOrDirsRecursive(folder.FolderPath, "*.*", null, null, false, null, true, errors, false);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("Error scanning " + folder.FolderPath + ", message=" + ex.Message);
                    }
                    TryGetInodes(folder.FolderPath, collectedDirs, errors);
                    CheckDirectoryWritePermissions(folder.FolderPath, collectedDirs, errors);
                }
                catch (Exception e)
                {
                    LogHelper.Error("Error processing " + folder.FolderPath + ", message=" + e.Message);
                }
            }

            return errors;
        }

		/// <summary>
		/// Errors are added either as the bare directory or as "dir - error=message".
		/// </summary>
		private void TryGetInodes(string root, List<string> collectedDirs, List<string> errors)
        {
            LogHelper.Info($"Start getting iNode for collected dirs. Root={root}, Count={collectedDirs.Count}");

            foreach (var dir in collectedDirs)
            {
                try
                {
                    if (!DirectoryUtils.GetDirectoryExtraInfo(dir, out _))
                    {
                        errors.Add(dir);
                        LogHelper.Error("GetDirectoryExtraInfo failed. Error dir=" + dir);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(dir + " - error=" + ex.Message);
                    LogHelper.Error("TryGetInodes Error dir=" + dir + ", message=" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns null when no server directory has the same path, since FirstOrDefault yields a
        /// default pair.
        /// </summary>
        protected SyncLocation GetServerSyncLocation(string path)
		{
			return _allServerDirectories.FirstOrDefault(s => s.Value.path.IsSamePath(path)).Value;
		}

		private void CheckDirectoryWritePermissions(string root, List<string> collectedDirs, List<string> errors)
        {
            LogHelper.Info($"Start trying to write. Root={root}, Count={collectedDirs.Count}");
            foreach (var dir in collectedDirs)
            {
                try
                {
                    if (!DirectoryUtils.IsDirectoryWritable(dir))
                    {
                        errors.Add(dir);
                        LogHelper.Error("IsDirectoryWritable failed. Error dir=" + dir);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(dir + " - error=" + ex.Message);
                    LogHelper.Error("IsDirectoryWritable Error dir=" + dir + ", message=" + ex.Message);
                }
            }
        }

		/// <summary>
		/// Matches the first enabled folder whose path occurs anywhere in the backslash-terminated
		/// dir, ignoring case, e.g. folder "C:\Data" for "C:\Data\Sub\".
		/// </summary>
		public FolderSettings GetFolderRootSettings(string dir)
		{
			var s = dir.DirectoryEnsureBackslash();
			return Folders.FirstOrDefault(b => s.IndexOf(b.FolderPath, StringComparison.CurrentCultureIgnoreCase) > -1);
		}

		/// <summary>
		/// A file unknown to the local database is accepted; an Idle or Conflict record whose
		/// timestamp equals the file's last write is rejected as unchanged.
		/// </summary>
		public bool IsValidFileFromLocalDB(string filePath, DateTime filePathLastWriteDateTime)
		{
			var fileData = AppContext.FilesDao.GetFileByPath(filePath);
			if (fileData == null)
			{
				return true;
			}
			if (fileData.Status == SyncStatus.Idle || fileData.Status == SyncStatus.Conflict)
			{
				if (filePathLastWriteDateTime.AreEqualTimestamps(fileData.Modified))
				{
					return false;
				}
			}
			return true;
		}

        protected bool InitExistingSyncLocationsFromServer()
		{
            try
            {
                List<SyncLocation> dirs = new List<SyncLocation>();
                // A retry count of int.MaxValue keeps retrying until the request succeeds or End
                // sets _ended.
                if (!Retry.DoWithRetry(() =>
                {
                    try
                    {
                        IRestResponse response = AppContext.RestClient.Execute(new RestRequest(AppContext.Urls.GetSyncLocations, Method.GET));
                        if (!response.HttpIsNonEmptySuccess(HttpStatusCode.OK))
                        {
                            LogHelper.Warn("Error InitExistingSyncLocationsFromServer directories {0}", response.StatusCode);
                            return false;
                        }
                        dirs = Utils.DeserializeJSON<List<SyncLocation>>(WebUtility.HtmlDecode(response.Content));
                        return true;
                    }
                    catch (Exception e)
                    {
                        LogHelper.Warn("TryAgain: Error InitExistingSyncLocationsFromServer directories {0}", e.Message);
                    }
                    return false;
                }, DateUtils.Seconds5, int.MaxValue, idx => !_ended))
                {
                    LogHelper.Error("Error InitExistingSyncLocationsFromServer directories");
                    return false;
                }

                foreach (var dir in dirs)
                {
                    try
                    {
                        if (_ended)
                        {
                            return false;
                        }
                        LogHelper.Debug("Trying to add server path " + dir.path + ", " + dir.uuid);
                        // Existing paths keep their stored entry; the map compares paths ignoring
                        // case, so paths differing only in case count as one.
                        if (!_allServerDirectories.ContainsKey(dir.path))
                        {
                            _allServerDirectories.AddOrUpdate(dir.path, dir, (key, oldValue) => dir);
                        }
                    }
                    catch (Exception e)
                    {
                        LogHelper.Error("Error adding key {0}, {1}, {2}", dir.path, dir.uuid, e);
                    }
                }         
                LogHelper.Info($"The server has {dirs.Count} paths");
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError("Error in InitExistingSyncLocationsFromServer");
            }
            return false;
        }
    }
}
