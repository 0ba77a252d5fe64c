/*
 * Holds one row of the local sync-stats table that FilesDao reads and writes; both times are
 * stored there as Unix timestamps.
 */
using System;
using System.Data.SQLite;
using System.IO;
using DRCommon;
using WELRAREX.Interfaces;
using WELRAREX.Models;

namespace LormeVio.DB
{
    public class DBFile
    {
        /// <summary>
        /// Path, file time and folder come from item, while status, status time and document id
        /// come from result; FolderId is null when item has no SyncFileConfig.
        /// </summary>
        public static DBFile Create(SyncItemRequest item, SyncItemRequest result)
        {
            return new DBFile
            {
                FolderId = item.SyncFileConfig?.FolderID,
                Path = item.FilePath,
                Status = result.Status,
                Modified = item.FileModifiedTime,
                ModifiedStatus = result.RecordModifiedTime,
                DocumentId = result.ResultDocumentId,
            };
        }
        public string Path { get; set; }

        public string FolderId { get; set; }

        public DateTime Modified { get; set; }

        public DateTime ModifiedStatus { get; set; }

        public SyncStatus Status { get; set; }
        public int DocumentId { get; set; }

    }
}
