/*
 * Kinds of NotifyMessage, made up of request and reply pairs plus notifications about syncing,
 * connection, login and folder events. What a data-contract serializer writes is the EnumMember
 * Value strings, not the member names. The members use implicit numbering, apart from one explicit
 * jump.
 */
using System.Runtime.Serialization;

namespace WELRAREX.PipeModels
{
    [DataContract]
    public enum NotifyMessageType
    {
        /// <summary>
        /// This member serializes as "Indexing", not "AddFolderProcess"; code that matches
        /// serialized text must use the Value.
        /// </summary>
        [EnumMember(Value = "Indexing")]
        AddFolderProcess,
        [EnumMember(Value = "Syncing")]
        SyncingFile,
        /// <summary>
        /// Each request is followed by a RET_ member whose Value adds "Reply", as in TestDirs and
        /// TestDirsReply.
        /// </summary>
        [EnumMember(Value = "TestDirs")]
        TEST_FOLDERS,
        [EnumMember(Value = "TestDirsReply")]
        RET_TEST_FOLDERS,
        [EnumMember(Value = "LastServerDirectoryUpdate")]
        GET_LAST_DATE_MAIN,
        [EnumMember(Value = "LastServerDirectoryUpdateReply")]
        RET_LAST_DATE_MAIN,
        [EnumMember(Value = "LastFileUpload")]
        GET_LAST_DATE_MD5,
        [EnumMember(Value = "LastFileUploadReply")]
        RET_LAST_DATE_MD5,
        /// <summary>
        /// The explicit 10 leaves 8 and 9 unused. Later members count on from it, so GET_LOGIN is
        /// 11 and FileRemovedFromExcel is 46.
        /// </summary>
        [EnumMember(Value = "TestService")]
        TEST_CONNECT = 10,
        [EnumMember(Value = "Login")]
        GET_LOGIN,
        [EnumMember(Value = "LogOut")]
        GET_LOGOUT,
        [EnumMember(Value = "LoginReply")]
        RET_GET_LOGIN,
        [EnumMember(Value = "LogOutReply")]
        RET_GET_LOGOUT,
        [EnumMember(Value = "Shutdown")]
        APP_CLOSING,
        [EnumMember(Value = "SyncCompleted")]
        FileSynced,
        [EnumMember(Value = "FileConnected")]
        NOTIFY_FILE_ADDED,
        [EnumMember(Value = "FileDisconnected")]
        NOTIFY_FILE_REMOVED,
        /// <summary>
        /// Serializes as "Idle", a name unrelated to FinishedSyncing.
        /// </summary>
        [EnumMember(Value = "Idle")]
        FinishedSyncing,
        [EnumMember(Value = "ManagedFilesList")]
        GET_FILES_MANAGED,
        [EnumMember(Value = "ManagedFilesListReply")]
        RET_FILES_MANAGED,
        [EnumMember(Value = "FileAddedLocally")]
        FILE_ADDED,
        [EnumMember(Value = "FileRemovedLocally")]
        FILE_REMOVED,
        [EnumMember(Value = "FileDisconnectedFromServer")]
        FilesDisconnectedFromServer,
        [EnumMember(Value = "FileConnectedFromServer")]
        FilesConnectedToServer,
        [EnumMember(Value = "Tick")]
        tick,
        [EnumMember(Value = "UserData")]
        GET_USER_DATA,
        [EnumMember(Value = "UserDataReply")]
        RET_USER_DATA,
        [EnumMember(Value = "ExplorerWindowOpened")]
        explorerWindowOpened,
        [EnumMember(Value = "TestCredentials")]
        TEST_CREDENTIALS,
        [EnumMember(Value = "TestCredentialsReply")]
        RET_TEST_CREDENTIALS,
        [EnumMember(Value = "TestDomainAndHealth")]
        TEST_DOMAIN_HEALTH,
        /// <summary>
        /// Named RET_DOMAIN_HEALTH_TEST rather than RET_ plus the request name; its Value still
        /// ends in Reply.
        /// </summary>
        [EnumMember(Value = "TestDomainAndHealthReply")]
        RET_DOMAIN_HEALTH_TEST,
        [EnumMember(Value = "TestFullDirs")]
        TEST_FOLDERS_RECURS,
        [EnumMember(Value = "TestFullDirsReply")]
        RET_TEST_FOLDERS_RECURS,
        [EnumMember(Value = "StartingUp")]
        INITIALIZING,
        [EnumMember(Value = "ForcePolling")]
        forcePolling,
        /// <summary>
        /// The Value repeats the member name, so this member serializes as REFLECT_FILES_MANAGED.
        /// </summary>
        [EnumMember(Value = "REFLECT_FILES_MANAGED")]
        REFLECT_FILES_MANAGED,
        [EnumMember(Value = "InitReceived")]
        InitReceived,
        [EnumMember(Value = "RefreshTasks")]
        RefreshTasks,
        [EnumMember(Value = "RefreshMyCloudTree")]
        RefreshMyCloudTree,
        [EnumMember(Value = "ChangeQuotaPath")]
        ChangeQuotaPath,
        /// <summary>
        /// This member also serializes under its own member name.
        /// </summary>
        [EnumMember(Value = "RESTART_ALL_WATCHERS")]
        RESTART_ALL_WATCHERS,
        [EnumMember(Value = "OnRootFolder")]
        OnRootFolder,
        [EnumMember(Value = "FileAddedInExcel")]
        FileAddedInExcel,
        [EnumMember(Value = "FileRemovedFromExcel")]
        FileRemovedFromExcel
    }
}
