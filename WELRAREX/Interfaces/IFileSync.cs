using System.Net;
using WELRAREX.Models;

namespace WELRAREX.Interfaces
{
    /// <summary>
    /// One file sync, run in order InitSync, IsSyncable, Sync, FinalizeSync; Status shows progress
    /// and Result the outcome.
    /// </summary>
    public interface IFileSync
    {
        SyncItemRequest FileSyncRequest { get; set; } // the first request to initialize the upload
        IAppContext Context { get; set; }
        SyncStatus Status { get; set; }
        SyncResult Result { get; set; }
        ServerError ServerError { get; }
        HttpStatusCode LastHttpStatusCode { get; set; }
        string LastError { get; set; }
        /// <summary>
        /// Only meaningful once the server has a copy of the file.
        /// </summary>
        int DocumentId { get; } // The remoteId of the file stored on the server, if any on server

        bool InitSync();
        bool IsSyncable();
        bool Sync();
        bool FinalizeSync();
    }
}
