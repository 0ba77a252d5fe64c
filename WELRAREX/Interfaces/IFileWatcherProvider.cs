using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using WELRAREX.Models;
using LormeVio.Models;

namespace WELRAREX.Interfaces
{
    /// <summary>
    /// Watches managed folders, polls the server and keeps the local file maps in step with it.
    /// </summary>
    public interface IFileWatcherProvider
    {
        event FileSystemEventHandler FileRenamed;
        event FileSystemEventHandler FileCreated;
        event FileSystemEventHandler FileChanged;
        event FileSystemEventHandler FileDeleted;
        /// <summary>
        /// Raised from server polling rather than from the file system watcher.
        /// </summary>
        event EventHandler<FileState> FileChangedPolling;
        event ErrorEventHandler FileWatchError;
        //event to report status for status bar icon
        event FileReportEventHandler FileDisconnectedFromServer; //any of the files was disconnected from server
        event FileReportEventHandler FileConnectedFromServer; //any of the files is online, passing one at random
        event FileReportEventHandler FileConfigUpdatedFromServer;
        /// <summary>
        /// When on, the polling interval may change at run time instead of staying at
        /// ServerPollingIntervalMilli.
        /// </summary>
        bool EnableDynamicPolling { get; set; }
        /// <summary>
        /// Value is in milliseconds.
        /// </summary>
        int ServerPollingIntervalMilli { get; set; }
        List<FolderSettings> Folders { get; }

        IList<FileState> Files { get; }
        // dictionary contains mappings for each of all local directories under root, mapped to location
        // and other data related to each folder
        ConcurrentDictionary<string, SyncLocation> ManagedFiles { get; } // mirrors the client folders tree with server files/folders
        /// <summary>
        /// Concurrent because watcher events and server polling update it from different threads.
        /// </summary>
        ConcurrentDictionary<string, SyncLocation> ServerDirectories { get; } // all directories on client root: key is client relative path, value is Sync Location with data
        bool UpdateConnection();
        bool Init();
        bool End();
        bool Start();
        bool IsValidFileForSync(string filePath);
        /// <summary>
        /// Compares the new and old paths of one file system event.
        /// </summary>
        bool IsFileRenamed(string fullPath, string oldPath);
        bool IsFileChanged(string fullPath, string oldPath);
        bool ReplaceConfigFilesPathsRecursive(string dir);
        bool TryAddLocalDirectory(string dir);
        /// <summary>
        /// The last write time is passed in so it can be checked against the local database record.
        /// </summary>
        bool IsValidFileFromLocalDB(string filePath, DateTime filePathLastWriteTime);
        bool RenameFileBox(string oldname, string newname);
        bool RenameFolder(string oldname, string newname);

        //adds the files to Moved-deleted mapping for checking later (not more comnnected to server
        //or local directory created
        bool AddToMovedDeleted(string file);
        /// <summary>
        /// Returns false when the file could not be added to the deleted set.
        /// </summary>
        bool TryAddDeletedFile(string file);
        void ApplyConfigChange();
        bool AddToDeletedConfigFiles(string file);
        IList<FolderSettings> CheckPermissionsAndFolderOnline();
        /// <summary>
        /// Records the server document id and both timestamps once a file has synced.
        /// </summary>
        bool CommitFile(string filePath, DateTime modified, int docId, DateTime recordModifiedUtc);
        IList<string> GetFilesUnderDirectory(string dir);
        void DoServerPollingNow();
        /// <summary>
        /// Pause and Resume come in pairs; watching and polling are paused on their own.
        /// </summary>
        void PauseWatching();
        void ResumeWatching();
        void PausePolling();
        void ResumePolling();
        /// <summary>
        /// The number of retries sets how many login attempts are made before the result is
        /// returned.
        /// </summary>
        LoginResult DoLogin(int retries);
        string GetPhysicalLocationPassword(string fileName);
        IList<string> GetFoldersRecursiveErrors();
        FolderSettings GetFolderRootSettings(string dir);
    }
}
