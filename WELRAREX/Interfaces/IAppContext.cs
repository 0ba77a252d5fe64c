/*
 * Central context shared by the application's components. It exposes configuration, working and
 * log paths, registry paths, executable names and machine identity, plus service objects such as
 * the log manager, file watcher, files store, REST client and notification APIs. Init takes a
 * ConfigSettings, and CommitConfigFile stores one. The read-write service properties let
 * components be attached to the context and then reach one another through it.
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using DotNetUtils.Interfaces;
using WELRAREX.Models;
using LormeVio;
using LormeVio.Interfaces;
using RestSharp;

namespace WELRAREX.Interfaces
{
    public interface IAppContext
    {
        Urls Urls { get; }
        ConfigSettings ConfigSettings { get; }
        /// <summary>
        /// Settable, unlike the path getters, so the log manager and the other read-write services
        /// below can be attached after the context exists.
        /// </summary>
        ILogManager LogsManager { get; set; }
        IOperationsNotify OperationsNotify { get; set; }

        IExcelDataProvider ExcelDataProvidersObject { get; set; }

        string CommandsFile { get; }

        string ApplicationName { get; }
        string LogPath { get; }

        string SyncAppDotNetConfig { get; }

        string LogFileName { get; }
        string FileAgentExeName { get; }
        string UIAppExeName { get; }
        string SyncAppExeName { get; }
        string UpdaterExeName { get; }
        string RegPathApp { get; }
        string RegPathService { get; }
        string RegPathSyncApp { get; }

        string LocalDBFileName { get; }
        string LocalDBDir { get; }
        string ZippedLogPath { get; }
        string VersionsDownloadPath { get; }
        string ConfigFileName { get; }
        string WorkingDir { get; }
        string FolderSettings { get; }
        string ServiceName { get; }
        string ServiceExeName { get; }
        string DiagnosticsTool { get; }
        string ServerUrlFromLocalMachine { get; }
        IFileWatcherProvider FileWatcherProvider { get; set; }
        /// <summary>
        /// RestSharp client; it is read-only here, so callers cannot replace it through this
        /// interface.
        /// </summary>
        IRestClient RestClient { get; }
        IFilesDao FilesDao { get; set; }
        AuthenticationHeaderValue AuthenticationHeaderValue { get; }
        INotifyAPI NotifyAPI { get; set; }
        ISyncReports ReportsAPI { get; set; }
        IServiceControlAPI ServiceControlAPI { get; set; }
        IMessageHandler MessageHandler { get; set; }
        string MachineKey { get; }
        string MachineKeyOld { get; }
        string HostName { get; }
        string DrIniFile { get; }
        string CacheDir { get; }
        string PipeName {get;}
        string LocalSqlDatabasePath { get; }
        string Version { get; }
        string AppLockMutex { get; }
        string DeviceType { get; }
        bool Init(ConfigSettings configSettings);
        void UpdateHttpAuth(ConfigSettings configSettings);
        /// <summary>
        /// The parameter defaults to null, so callers may call this without passing settings.
        /// </summary>
        CookieCollection GetCookieCollection(ConfigSettings configSettings = null);
        void ClearCredentials();
        bool CommitConfigFile(ConfigSettings model);

        /// <summary>
        /// IWebProxy is the standard .NET proxy abstraction that HTTP clients accept.
        /// </summary>
        IWebProxy GetProxy();
    }
}
