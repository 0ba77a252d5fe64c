/*
 * Two data-contract enums: SyncResult names the outcome of a sync attempt and SyncStatus names its
 * stage. Serializers write the EnumMember Value strings, while casts and numeric storage use the
 * underlying integers, so both the text and the numbers must stay stable.
 */
using System.Runtime.Serialization;


namespace WELRAREX.Models
{
    /// <summary>
    /// With [DataContract] on an enum, DataContractSerializer handles only members marked
    /// EnumMember, and it writes their Value text.
    /// </summary>
    [DataContract]
    public enum SyncResult
    {
        /// <summary>
        /// Numbers 1 and 4 have no member, so casting either of them gives an unnamed SyncResult.
        /// </summary>
        [EnumMember(Value = "Success")]
        Success = 0,
        [EnumMember(Value = "NotModified")]
        NotModified = 2, // No changes to the file based on document modified
        [EnumMember(Value = "Fail")]
        Fail = 3,
        [EnumMember(Value = "FileNotManaged")]
        FileNotManaged = 5,
        [EnumMember(Value = "NoPermission")]
        NoPermission = 6,
        [EnumMember(Value = "Locked")]
        Locked = 7, // file unable to be opened as in use by other process(AV/executable)
        [EnumMember(Value = "FileNotFound")]
        FileNotFound = 8,
        [EnumMember(Value = "ServerFileNotFound")]
        ServerFileNotFound = 9,
        [EnumMember(Value = "Pending")]
        Pending = 10,
        [EnumMember(Value = "WrongPassword")]
        WrongPassword = 11,
        [EnumMember(Value = "DirectoryNotFound")]
        DirectoryNotFound = 12,
        [EnumMember(Value = "UnknownFolderId")]
        UnknownFolderId = 13,
        /// <summary>
        /// This member has no explicit value, so counting resumes after UnknownFolderId = 13.
        /// AlreadySynced is 14, DriveNotOnline is 15, and so on up to URLNotFound at 21. Inserting
        /// a member here shifts every later number.
        /// </summary>
        [EnumMember(Value = "AlreadySynced")]
        AlreadySynced,
        [EnumMember(Value = "DriveNotOnline")]
        DriveNotOnline,
        [EnumMember(Value = "DuplicateFile")]
        DuplicateFile,
        [EnumMember(Value = "FailOrCancel")]
        FailOrCancel,
        [EnumMember(Value = "MissingFolderId")]
        MissingFolderId,
        [EnumMember(Value = "PermissionDenied")]
        PermissionDenied,
        [EnumMember(Value = "SyncingFile")]
        SyncingFile,
        [EnumMember(Value = "URLNotFound")]
        URLNotFound
    }

    /// <summary>
    /// No explicit numbers are given: NotStarted is 0 and each member adds one in declaration
    /// order, ending with SyncStarted at 15. Reordering changes the integers but not the serialized
    /// names.
    /// </summary>
    [DataContract(Name = "SyncStatus")]
    public enum SyncStatus
    {
        [EnumMember(Value = "NotStarted")]
        NotStarted,
        [EnumMember(Value = "Querying")]
        Querying,
        [EnumMember(Value = "Uploading")]
        Uploading,
        [EnumMember(Value = "Finished")]
        Finished,
        [EnumMember(Value = "Initializing")]
        Initializing,
        [EnumMember(Value = "CompareVersions")]
        CompareVersions,
        [EnumMember(Value = "FinishedNoSync")]
        FinishedNoSync,
        [EnumMember(Value = "Completed")]
        Completed,
        [EnumMember(Value = "Conflict")]
        Conflict,
        [EnumMember(Value = "Created")]
        Created,
        [EnumMember(Value = "DocumentStatusCheckStarted")]
        DocumentStatusCheckStarted,
        [EnumMember(Value = "DocumentStatusCheckSuccess")]
        DocumentStatusCheckSuccess,
        [EnumMember(Value = "Idle")]
        Idle,
        [EnumMember(Value = "InitSyncStarted")]
        InitSyncStarted,
        [EnumMember(Value = "SyncEnded")]
        SyncEnded,
        [EnumMember(Value = "SyncStarted")]
        SyncStarted
    }
}
