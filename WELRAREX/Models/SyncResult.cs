/*
 * Tracks one file's sync attempt. SyncItemRequest is keyed by its file path and derives its
 * directory, name and folder config from that path. It holds the outcome that FillResult copies
 * from an IFileSync, along with retry scheduling fields. Result starts as Fail, so a request that
 * never receives FillResult reads as failed. ServerError parses a JSON error body from the server.
 */
using DotNetUtils.Interfaces;
using WELRAREX.Interfaces;
using DRCommon;
using System;
using System.Net;
using System.Runtime.Serialization;

namespace WELRAREX.Models
{
    public class SyncItemRequest : ISearchableItem
    {
        public SyncItemRequest()
        {
            Result = SyncResult.Fail;
        }

        public string GetKey()
        {
            return FilePath;
        }

        public void InitFileLastWrite()
        {
            FileModifiedTime = FileUtils.GetFileLastWriteUtc(FilePath);
        }
        /// <summary>
        /// FilePath must be set first. The folder config is read from the file's directory, and it
        /// is null when none could be loaded.
        /// </summary>
        public void Init()
        {
            this.DirectoryName = System.IO.Path.GetDirectoryName(this.FilePath);
            this.FileNameOnly = System.IO.Path.GetFileName(this.FilePath);
            this.SyncFileConfig = SyncFileConfig.TryInitConfigFile(this.DirectoryName);
        }

        /// <summary>
        /// Without a scheduled time the item is never due. Otherwise it is due once UtcNow reaches
        /// that time, so NextSyncTime must be in UTC; for example, 10:00 is due at 10:00 UTC.
        /// </summary>
        public bool IsTimeForItem()
        {
            var time = NextSyncTime;
            var now = DateTime.UtcNow;
            if (!time.HasValue)
                return false;
            return (time <= now);
        }

        public string FilePath { get; set; }
        public string FileNameOnly { get; private set; }
        public string DirectoryName { get; private set; }
        public DateTime FileModifiedTime { get; private set; }
        public DateTime RecordModifiedTime { get; private set; }
        public SyncResult Result { get; private set; }
        public SyncStatus Status { get; set; }
        public ServerError ServerError { get; private set; }
        public string LastError { get; private set; }
        private HttpStatusCode LastHttpStatusCode { get; set; }
        public int ResultDocumentId { get; private set; }
        public bool UseCachedDates { get; set; }

        public bool IsSuccess
        {
            get
            {
                return Result == SyncResult.NotModified || Result == SyncResult.Success || Result == SyncResult.AlreadySynced;
            }
        }
        /// <summary>
        /// Also true for results with nothing left to do: not managed, no permission, or missing on
        /// the server. Fail, Locked, FileNotFound and WrongPassword stay false.
        /// </summary>
        public bool IsCompletedOrNotRelevant
        {
            get
            {
                return this.IsSuccess || Result == SyncResult.FileNotManaged ||
                Result == SyncResult.NoPermission || Result == SyncResult.ServerFileNotFound;
            }
        }
        public int FailedAttempts { get; set; }
        public DateTime? NextSyncTime { get; set; }
        public SyncFileConfig SyncFileConfig { get; private set; }
        /// <summary>
        /// Copies every outcome field and stamps RecordModifiedTime with the current UTC time,
        /// which DBFile.Create stores as ModifiedStatus.
        /// </summary>
        public void FillResult(IFileSync s)
        {
            Result = s.Result;
            Status = s.Status;
            ResultDocumentId = s.DocumentId;
            LastError = s.LastError;
            RecordModifiedTime = DateTime.UtcNow;
            ServerError = s.ServerError;
            LastHttpStatusCode = s.LastHttpStatusCode;
        }
        public string ToHelpString()
        {
            return String.Format("{0} code={1}", Result.ToHelpString(), LastHttpStatusCode);
        }
    }


    [DataContract]
    public class ServerError
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "code")]
        public int Code { get; set; }

        /// <summary>
        /// Returns null for blank or invalid JSON and for a parse failure. The text is HTML-decoded
        /// only after the validity check, just before deserializing.
        /// </summary>
        public static ServerError TryLoadFromJson(string json)
        {
            if (StringUtils.IsNullOrWhiteSpace(json) || !StringUtils.IsValidJson(json))
                return null;
            try
            {
                return Utils.DeserializeJSON<ServerError>(WebUtility.HtmlDecode(json));
            }
            catch
            {
                // parsing issue
            }
            return null;
        }
    }

}
