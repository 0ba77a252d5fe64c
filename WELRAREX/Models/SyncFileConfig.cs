/*
 * Reads, repairs and writes a JSON config file named by INI_FILE_NAME inside a synced directory
 * and hidden after each successful save. It holds the folder's id, path, auto-sync flag and
 * filesystem identity (inode, device, parent inode and creation time). TryInitConfigFile loads an
 * existing file, fills in missing identity fields, and gives the folder a new id when the stored
 * inode no longer matches the directory, treating the folder as a copy. WriteIniFromSyncLocation
 * writes a file when none exists or when its id differs from the server location's uuid.
 * SyncResultHelpers turns sync results into short help texts.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using DotNetUtils;
using DRCommon;

namespace WELRAREX.Models
{
    [DataContract]
    public class SyncFileConfig
    {        
        /// <summary>
        /// Static, so one name applies to every folder. It must be set before use, because
        /// Path.Combine throws on null.
        /// </summary>
        public static string INI_FILE_NAME { get; set; }
        [DataMember]
        public string FolderID { get; set; }
        [DataMember]
        public string Directory { get; set; }

        [DataMember]
        public long DirCreatedAt { get; set; }

        [DataMember]
        public string INode { get; set; }

        [DataMember]
        public string Drive { get; set; }

        [DataMember]
        public bool AutoSync { get; set; }

        [DataMember]
        public string ParentINode { get; set; }

        private string ToJSONString()
        {
            return Utils.SerializeJSON<SyncFileConfig>(this);
        }

        /// <summary>
        /// Fills the identity fields from the live directory, and returns false with nothing
        /// changed when that information cannot be read. ParentINode is set only when a parent
        /// exists and its inode can be read; otherwise it keeps its previous value.
        /// </summary>
        public bool InitDriveParameters()
        {
            DirectoryUtils.DirectoryExtraInfo currExtraInfo;
            if(DirectoryUtils.GetDirectoryExtraInfo(Directory,out currExtraInfo))
            {
                INode = currExtraInfo.INode.ToString();
                Drive = currExtraInfo.DeviceId.ToString();
                DirCreatedAt = currExtraInfo.DirCreateTimeUtcMs;

                var parentDirectory = DirectoryUtils.GetParentDir(Directory);
                DirectoryUtils.DirectoryExtraInfo parentExtraInfo;
                if(!String.IsNullOrWhiteSpace(parentDirectory) && DirectoryUtils.GetDirectoryInode(parentDirectory,out parentExtraInfo))
                {
                    ParentINode = parentExtraInfo.INode.ToString();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// After a failed write, the file stays without the Hidden attribute, because that
        /// attribute is only restored on success.
        /// </summary>
        public bool SaveToFile(string file)
        {
            // remove readonly attrib to anable updates
            FileUtils.SafeRemoveFileAttributes(file, FileAttributes.ReadOnly | FileAttributes.Hidden);
            bool success = FileUtils.SaveAllTextToFile(
                    file,
                    ToJSONString()
                    , false);
            if (success)
            {
                // Put hidden attribute back
                FileUtils.SafeSetFileAttributes(file, FileAttributes.Hidden);
            }
            return success;
        }
        /// <summary>
        /// returns true if updated
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        private bool UpgradeIniIfNeeded(string dir)
        {
            // Runs only when one of the four identity fields is empty or zero. A complete file is
            // never re-checked here, even if its drive or creation time has changed on disk.
            bool changed = false;
            if (String.IsNullOrWhiteSpace(INode) || 
                String.IsNullOrWhiteSpace(Drive) || 
                DirCreatedAt == 0 ||
                String.IsNullOrWhiteSpace(ParentINode))
            {
                DirectoryUtils.DirectoryExtraInfo currExtraInfo;
                // Without the directory's own information there is nothing to compare against, so
                // it returns false and saves nothing.
                if (!DirectoryUtils.GetDirectoryExtraInfo(dir, out currExtraInfo))
                {
                    LogHelper.Error("UpgradeIniIfNeeded->Failed to get GetDirectoryExtraInfo for " + dir);
                    return changed;
                }
                // Parent lookup failures, whether thrown or returned, are logged and do not stop
                // the drive and time checks below.
                try
                {
                    var parentDir = DirectoryUtils.GetParentDir(dir);
                    DirectoryUtils.DirectoryExtraInfo parentExtraInfo;
                    if (DirectoryUtils.GetDirectoryExtraInfo(parentDir, out parentExtraInfo))
                    {
                        if (parentExtraInfo.INode.ToString() != ParentINode)
                        {
                            ParentINode = parentExtraInfo.INode.ToString();
                            changed = true;
                        }
                    }
                    else
                    {
                        LogHelper.Error("UpgradeIniIfNeeded->Failed to get GetDirectoryExtraInfo for parent " + parentDir);
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("UpgradeIniIfNeeded->Exception in get GetDirectoryExtraInfo for parent");
                }

                // The inode is only filled in when missing; a different one is left for the
                // copied-folder check in TryInitConfigFile.
                if (String.IsNullOrWhiteSpace(INode))
                {
                    LogHelper.Info(String.Format("UpgradeIniIfNeeded->INode different curr={0} old={1}", currExtraInfo.INode, INode));
                    INode = currExtraInfo.INode.ToString();
                    changed = true;
                }
                // Drive and creation time are overwritten whenever they differ, unlike the inode.
                if (currExtraInfo.DeviceId.ToString() != Drive)
                {
                    LogHelper.Info(String.Format("UpgradeIniIfNeeded->Drive different curr={0} old={1}", currExtraInfo.DeviceId, Drive));
                    Drive = currExtraInfo.DeviceId.ToString();
                    changed = true;
                }
                if (currExtraInfo.DirCreateTimeUtcMs != DirCreatedAt)
                {
                    LogHelper.Info(String.Format("UpgradeIniIfNeeded->DirCreatedAt different curr={0} old={1}", currExtraInfo.DirCreateTimeUtcMs, DirCreatedAt));
                    DirCreatedAt = currExtraInfo.DirCreateTimeUtcMs;
                    changed = true;
                }
                // If the save fails, changed is still returned as true, so TryInitConfigFile
                // re-reads the file and gets its old contents back.
                if (changed)
                {
                    LogHelper.Info(String.Format("Ini upgrade {0}. Inode={1}, Drive={2}, CreateTime={3}", dir, INode, Drive, DirCreatedAt));
                    if (!SaveToFile(Path.Combine(dir, INI_FILE_NAME))) {
                        LogHelper.Error(String.Format("Ini upgrade fail {0}. Inode={1}, Drive={2}, CreateTime={3}", dir, INode, Drive, DirCreatedAt));
                    }
                }
            }
            return changed;
        }
                

        public static SyncFileConfig GetConfig(string dir)
        {
            // TryInitConfigFile treats both a null result and any thrown exception here as no
            // config.
            return Utils.DeserializeJSON<SyncFileConfig>(FileUtils.GetAllFileText(Path.Combine(dir, INI_FILE_NAME)));
        }
        public static SyncFileConfig TryInitConfigFile(string dir)
        {
            try
            {
                var res = SyncFileConfig.GetConfig(dir);
                if (res != null)
                {
                    if(res.UpgradeIniIfNeeded(dir))
                    {
                        LogHelper.Info("Ini format updated " + dir);
                        // re-read after update
                        res = SyncFileConfig.GetConfig(dir);
                    }
                    DirectoryUtils.DirectoryExtraInfo currExtraInfo;
                    // Identity is checked after any upgrade. If the stored inode differs from the
                    // live one under CmpNoCase, the folder is taken as a copy: it gets a new
                    // FolderID, and its directory, inode, drive and time are reset. ParentINode
                    // keeps the value that was read.
                    if (DirectoryUtils.GetDirectoryExtraInfo(dir, out currExtraInfo))
                    {
                        if (!StringUtils.CmpNoCase(res.INode, currExtraInfo.INode.ToString()))
                        {
                            LogHelper.Info("Need to re-generate properties -> init file must have been copied. " + dir);
                            // The new id separates the copy from the original folder's id. The
                            // updated object is returned even if the save below fails.
                            res.FolderID = Guid.NewGuid().ToString();
                            res.Directory = dir;
                            res.INode = currExtraInfo.INode.ToString();
                            res.Drive = currExtraInfo.DeviceId.ToString();
                            res.DirCreatedAt = currExtraInfo.DirCreateTimeUtcMs;
                            if (!res.SaveToFile(Path.Combine(dir, INI_FILE_NAME)))
                            {
                                LogHelper.Error("Failed re-writing ini file with new properties (copy folder) " + dir);
                            }
                        }
                        else
                        {
                            LogHelper.Debug(dir + " no need for update the ini");
                        }
                    }
                    else
                        LogHelper.Error("TryInitConfigFile -> Failed to GetDirectoryExtraInfo " + dir);
                }
                return res;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("TryInitConfigFile");
            }
            // Any exception along the way yields null.
            return null;
        }
        public static SyncLocation TryInitConfigFileAsLocation(string dir)
        {
            var res = SyncFileConfig.TryInitConfigFile(dir);
            if (res == null)
                return null;
            return SyncLocation.Create(res);
        }

        /// <summary>
        /// Keeps the existing config when CheckIfNeedToRewriteIni allows it. Otherwise it builds
        /// one, either from the server location if there is one or from scratch with a new GUID,
        /// then fills the drive fields from disk and saves it.
        /// </summary>
        public static SyncFileConfig WriteIniFromSyncLocation(string dir, bool autoSync, SyncLocation currentSyncLocation)
        {
            try
            {
                SyncFileConfig res = null;
                if (currentSyncLocation != null)
                {
                    LogHelper.Debug("WriteIniFromSyncLocation: Found server guid at " + dir + " uuid=" + currentSyncLocation.location);
                }
                var path = Path.Combine(dir, INI_FILE_NAME);
                if (CheckIfNeedToRewriteIni(path, currentSyncLocation, out res))
                {
                    // The server's uuid for the log lines below; empty without a server location.
                    string uuid = currentSyncLocation != null ? currentSyncLocation.uuid : "";
                    if (currentSyncLocation != null)
                    {
                        res = SyncFileConfig.Create(currentSyncLocation);
                        LogHelper.Info("Need to write ini but folder " + dir + " exist on server. Using server guid " + uuid);
                    }
                    else
                    {
                        LogHelper.Info(String.Format("Need to write NEW ini {0}, autoSync={1}", dir, autoSync));
                        res = SyncFileConfig.Create(dir, autoSync);
                    }
                    
                    // Replaces the server's inode, drive and creation time with the live
                    // directory's values; if reading fails, the previous values stay.
                    res.InitDriveParameters();
                    LogHelper.Debug("The ini file is not found, but folder " + dir + " exist on server. Using server guid " + uuid);

                    // Create
                    if (!res.SaveToFile(path))
                    {
                        LogHelper.Error("WriteIniFile fail when updating ini " + dir);
                    }
                }
                // The config is returned even when saving failed.
                return res;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error writing directory config file " + dir);
            }
            return null;
        }
        /// <summary>
        /// Converts the config from WriteIniFromSyncLocation into a SyncLocation, and gives null
        /// when no config came back or an exception occurred.
        /// </summary>
        public static SyncLocation WriteConfigFileForSyncLocationOrCreateNew(string dir, bool autoSync, SyncLocation currSyncLocation)
        {
            try
            {
                var res = WriteIniFromSyncLocation(dir, autoSync, currSyncLocation);
                return res != null ? SyncLocation.Create(res) : null;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("WriteConfigFile");
                return null;
            }
        }

        /// <summary>
        /// Returns true when the file is missing, when reading it throws on every attempt, or when
        /// its FolderID differs from the server uuid under CmpNoCase. It returns false when there
        /// is no server location or the ids match, and hands back whatever config it parsed.
        /// </summary>
        private static bool CheckIfNeedToRewriteIni(string iniFullPath, SyncLocation currentSyncLocation, out SyncFileConfig syncFileConfig)
        {
            syncFileConfig = null;
            if (!File.Exists(iniFullPath))
            {
                return true;
            }
            // Starts as true so that a file which fails to read on every attempt gets rewritten.
            bool rewrite = true;
            SyncFileConfig currentConfig = null;
            Retry.DoWithRetry(() =>
            {
                try
                {
                    currentConfig = Utils.DeserializeJSON<SyncFileConfig>(FileUtils.GetAllFileText(iniFullPath));
                    if (currentSyncLocation == null || 
                        StringUtils.CmpNoCase(currentConfig.FolderID, currentSyncLocation.uuid))
                    {
                        rewrite = false;
                    }
                    LogHelper.Debug(String.Format("WriteDirectoryConfigFile: Need to rewrite={0}. Params: {1} {2} {3}", rewrite, currentConfig.Directory,
                        currentConfig.FolderID,
                        currentSyncLocation != null ? currentSyncLocation.location : String.Empty));
                    return true; // success - stop retries
                }
                catch (Exception ex)
                {
                    ex.LogExceptionWarn("Error in getting " + iniFullPath);
                }
                return false; // failed, retry
            }, DateUtils.Seconds2, 5, (idx) =>
                {
                    LogHelper.Info(String.Format("CheckIfNeedToRewriteIni: Retry {0} {1}", idx, iniFullPath));
                    return true;
                });
            syncFileConfig = currentConfig;
            return rewrite;
        }
        /// <summary>
        /// A new folder gets only a path, an auto-sync flag and a fresh GUID id; the drive fields
        /// are left for InitDriveParameters.
        /// </summary>
        private static SyncFileConfig Create(string path, bool autoSync)
        {
            return new SyncFileConfig()
            {
                Directory = path,
                AutoSync = autoSync,
                FolderID = Guid.NewGuid().ToString()
            };
        }
        /// <summary>
        /// Copies the server location's id and identity fields as they are.
        /// </summary>
        private static SyncFileConfig Create(SyncLocation syncLocation)
        {
            return new SyncFileConfig()
            {
                FolderID = syncLocation.uuid,
                Directory = syncLocation.path,
                AutoSync = syncLocation.auto_sync,
                INode = syncLocation.inode,
                Drive = syncLocation.device,
                ParentINode = syncLocation.parent_inode,
                DirCreatedAt = syncLocation.dir_created_timestamp
            };
        }
    }

    public static class SyncResultHelpers
    {
        /// <summary>
        /// Gives a short text for the listed results; any other value, Success included, is
        /// rendered by its enum name.
        /// </summary>
        public static string ToHelpString(this SyncResult syncResult)
        {
            switch (syncResult)
            {
                case SyncResult.NoPermission:
                    return "No permission to sync the file";
                case SyncResult.FileNotFound:
                    return "File not found";
                case SyncResult.DirectoryNotFound:
                    return "Directory not found";
                case SyncResult.Locked:
                    return "File is locked";
                case SyncResult.Fail:
                    return "Undefined error";
                case SyncResult.WrongPassword:
                    return "Wrong password provided";
            }
            return $"{syncResult}";
        }
    }
}
