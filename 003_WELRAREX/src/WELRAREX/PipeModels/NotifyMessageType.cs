using System.Runtime.Serialization;

namespace WELRAREX.PipeModels
{
    /// <summary>
    /// Pipe messages travel by EnumMember string, so names must stay the same on both pipe ends.
    /// </summary>
    [DataContract]
    public enum NotifyMessageType
    {
        [EnumMember(Value = "Indexing")]
        indexing,
        [EnumMember(Value = "Syncing")]
        syncing,
        [EnumMember(Value = "TestDirs")]
        testDirs,
        [EnumMember(Value = "TestDirsReply")]
        testDirsReply,
        [EnumMember(Value = "LastServerDirectoryUpdate")]
        lastServerDirectoryUpdate,
        [EnumMember(Value = "LastServerDirectoryUpdateReply")]
        lastServerDirectoryUpdateReply,
        [EnumMember(Value = "LastFileUpload")]
        lastFileUpload,
        [EnumMember(Value = "LastFileUploadReply")]
        lastFileUploadReply,
        /// <summary>
        /// Explicitly 10, leaving 8 and 9 unused; all later members count up from here, so
        /// inserting a member above shifts their numbers.
        /// </summary>
        [EnumMember(Value = "TestService")]
        testService = 10,
        [EnumMember(Value = "Login")]
        login,
        [EnumMember(Value = "LogOut")]
        logOut,
        [EnumMember(Value = "LoginReply")]
        loginReply,
        [EnumMember(Value = "LogOutReply")]
        logOutReply,
        [EnumMember(Value = "Shutdown")]
        shutDown,
        [EnumMember(Value = "SyncCompleted")]
        syncCompleted,
        [EnumMember(Value = "FileConnected")]
        fileConnected,
        [EnumMember(Value = "FileDisconnected")]
        fileDisconnected,
        [EnumMember(Value = "Idle")]
        idle,
        [EnumMember(Value = "ManagedFilesList")]
        managedFilesList,
        [EnumMember(Value = "ManagedFilesListReply")]
        managedFilesListReply,
        [EnumMember(Value = "FileAddedLocally")]
        fileAddedLocally,
        [EnumMember(Value = "FileRemovedLocally")]
        fileRemovedLocally,
        [EnumMember(Value = "FileDisconnectedFromServer")]
        fileDisconnectedFromServer,
        [EnumMember(Value = "FileConnectedFromServer")]
        fileConnectedFromServer,
        [EnumMember(Value = "Tick")]
        tick,
        [EnumMember(Value = "UserData")]
        userData,
        [EnumMember(Value = "UserDataReply")]
        userDataReply,
        [EnumMember(Value = "ExplorerWindowOpened")]
        explorerWindowOpened,
        [EnumMember(Value = "TestCredentials")]
        testCredentials,
        [EnumMember(Value = "TestCredentialsReply")]
        testCredentialsReply,
        [EnumMember(Value = "TestDomainAndHealth")]
        testDomainAndHealth,
        [EnumMember(Value = "TestDomainAndHealthReply")]
        testDomainAndHealthReply,
        [EnumMember(Value = "TestFullDirs")]
        testFullDirs,
        [EnumMember(Value = "TestFullDirsReply")]
        testFullDirsReply,
        [EnumMember(Value = "StartingUp")]
        startingUp,
        [EnumMember(Value = "ForcePolling")]
        forcePolling
    }
}
