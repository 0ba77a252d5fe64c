/*
 * Supplies the shared application context: fixed file, executable and registry names, storage
 * paths built from the abstract AppStoragePath, proxy selection, config saving and the service
 * objects other code reaches through IAppContext. Derived classes supply the abstract names and
 * paths, the REST client and the credentials. The constructor widens the process TLS settings, and
 * Init then builds the files DAO, the operations monitor and the server log manager, each handed
 * this same context, so the members those services read must be ready by the time they run.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Net.Http.Headers;
using DotNetUtils;
using DotNetUtils.Interfaces;
using WELRAREX.DB;
using WELRAREX.Models;
using WELRAREX.Interfaces;
using DRCommon;
using RestSharp;

namespace WELRAREX
{
    public abstract class ContextBase : IAppContext
    {
        /// <summary>
        /// Nothing in this class assigns _restClient or _urls; RestClient and Urls return whatever
        /// a derived class stores here, and the log flush reads both.
        /// </summary>
        protected IRestClient _restClient;
        /// <summary>
        /// Read by GetProxy and ConfigSettings; ClearCredentials sets it back to null.
        /// </summary>
        protected ConfigSettings _configSettings;
        protected Urls _urls;

        public abstract void UpdateHttpAuth(ConfigSettings configSettings);

        public string RegPathService { get { return @"SOFTWARE\TalveZo Sync"; } }
        public string RegPathSyncApp { get { return @"SOFTWARE\TalveZo Sync App"; } }

        public IFilesDao FilesDao { get; set; }
        public LormeVio.Interfaces.ILogManager LogsManager { get; set; }
        public IOperationsNotify OperationsNotify { get; set; }
        public ISyncReports ReportsAPI { get; set; }
        public IServiceControlAPI ServiceControlAPI { get; set; }

        public Urls Urls { get { return _urls; } }
        public IMessageHandler MessageHandler { get; set; }

        /// <summary>
        /// These paths hang off AppStoragePath: with a storage path of X, LogPath is X\logs,
        /// ZippedLogPath is X\zipped_logs and LocalSqlDatabasePath is X\db.
        /// </summary>
        public virtual string LogPath { get { return Path.Combine(AppStoragePath, "logs"); } }
        public virtual string LogFileName { get {return ApplicationName + ".log"; } }
        public virtual string CommandsFile { get { return Path.Combine(DirectoryUtils.CurrentUserFolderPath(), @"TalveZo Sync App\talvezo-commands.txt"); } }

        public string ZippedLogPath { get { return Path.Combine(AppStoragePath, "zipped_logs"); } }
        public string VersionsDownloadPath { get { return Path.Combine(AppStoragePath, @"downloads"); } }
        public string CacheDir { get { return Path.Combine(AppStoragePath, @".cache"); } }
        public string FolderSettings { get { return @"FolderSettings.xml"; } }
        public string LocalDBDir { get { return "db"; } }
        /// <summary>
        /// Environment.ExpandEnvironmentVariables leaves the text unchanged when the variable is
        /// not set, so callers get the literal %DR_TEST_SERVER% rather than an empty string.
        /// </summary>
        public string ServerUrlFromLocalMachine { get { return Environment.ExpandEnvironmentVariables("%DR_TEST_SERVER%"); } }
        public ConfigSettings ConfigSettings { get { return _configSettings; } }
        /// <summary>
        /// Follows the process current directory on every read, so CommitConfigFile writes wherever
        /// that directory points at call time.
        /// </summary>
        public string WorkingDir { get { return Environment.CurrentDirectory; } }

        public string DiagnosticsTool { get { return "EnvDiagnostics.exe";} }
        public string UIAppExeName { get { return "TalveZoSync.exe";} }
        public string FileAgentExeName { get { return "FileSyncAgent.exe";} }
        public string SyncAppExeName { get { return "DRFileSyncApp.exe";} }
        public string UpdaterExeName { get { return "TalveZoUpdater.exe";} }
        
        public string RegPathApp { get { return @"HKEY_LOCAL_MACHINE\SOFTWARE\TalveZo Sync App"; } }
        public IExcelDataProvider ExcelDataProvidersObject { get; set; }
        public IFileWatcherProvider FileWatcherProvider { get; set; }

        public string ConfigFileName
        {
            get
            {
                const string configName = "Settings.xml";
                return configName;
            }
        }
        public string HostName { get { return Utils.GetHostName(); } }

        protected string ConfigFileNamePassword
        {
            get { return "<config-file-password>"; }
        }
        public string Version
        {
            get
            {
                // GetExecutingAssembly returns the assembly holding this class, so a derived class
                // in another assembly still reports this assembly's version.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
        public virtual string AppLockMutex { get { return @"Local\{0176DF88-89B7-4140-9E20-715988560E06}"; } }

        public virtual string LocalSqlDatabasePath
        {
            get { return Path.Combine(AppStoragePath, this.LocalDBDir); }
        }

        public abstract string PipeName { get; }

        public abstract string AppStoragePath { get; }


        public abstract string ApplicationName { get; }


        public abstract string ServiceName { get; }


        public abstract string ServiceExeName { get; }


        public abstract string SyncAppDotNetConfig { get; }


        public abstract string DeviceType { get; }


        public abstract string RegPath { get; }

        public abstract string MachineKey { get; }

        public abstract string MachineKeyOld { get; }

        public abstract string LocalDBFileName { get; }

        public virtual IRestClient RestClient
        {
            get { return _restClient; }
        }

        public virtual AuthenticationHeaderValue AuthenticationHeaderValue { get; protected set; }

        public string DrIniFile
        {
            get { return "dr_file_sync.ini"; }
        }

        public INotifyAPI NotifyAPI { get; set; }

        protected ContextBase()
        {
            // The OR adds TLS 1.1 and 1.2 to the protocols the process already allows without
            // removing any, and the setting applies process-wide.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // This is a static field, so all contexts and every SyncFileConfig user share the last
            // value written.
            SyncFileConfig.INI_FILE_NAME = DrIniFile;
        }

        /// <summary>
        /// Serializes the model and passes it to EncryptedConfig.Write with ConfigFileNamePassword,
        /// returning Write's result; the target is ConfigFileName under WorkingDir.
        /// </summary>
        public virtual bool CommitConfigFile(ConfigSettings model)
        {
            var enconfig = new EncryptedConfig();
            var configPath = Path.Combine(this.WorkingDir, this.ConfigFileName);
            var content = model.SerializeObject();
            return enconfig.Write(configPath, this.ConfigFileNamePassword, content);
        }

        public virtual CookieCollection GetCookieCollection(ConfigSettings configSettings = null)
        {
            // A new empty collection on each call; the argument is ignored here and only matters
            // to overrides.
            return new CookieCollection();
        }

        public void ClearCredentials()
        {
            // Only the settings reference is dropped; GetProxy reads _configSettings directly, so
            // settings must be set again before its next call.
            this._configSettings = null;
        }

        /// <summary>
        /// Builds the three services in this order, passing this context to each;
        /// ServerLogsManager.Init also starts its flush timer, which later reads MachineKey,
        /// HostName, DeviceType, Urls and RestClient from here. This base version ignores the
        /// argument and returns true.
        /// </summary>
        public virtual bool Init(ConfigSettings configSettings)
        {

            FilesDao = new FilesDao();
            FilesDao.Init(this);

            var opsNotify = new OperationsStatusMonitor();
            opsNotify.Init(this);
            OperationsNotify = opsNotify;

            this.LogsManager = new ServerLogsManager();
            LogsManager.Init(this);

            return true;
        }

        public IWebProxy GetProxy()
        {
            // The system proxy is only returned when neither BypassProxy nor UseProxy is set;
            // BypassProxy wins if both are.
            IWebProxy proxy = WebRequest.GetSystemWebProxy();

            if (_configSettings.BypassProxy)
            {
                LogHelper.Info("Bypass proxy settings. Proxy url=" + _configSettings.ProxyUrl + ", Addresses=" + _configSettings.BypassAddresses);
                // The true argument sends local addresses straight past the proxy and
                // BypassAddressesArray adds the configured exceptions; no credentials are attached
                // on this path.
                return new WebProxy(_configSettings.ProxyUrl, true, _configSettings.BypassAddressesArray);
            }

            if (_configSettings.UseProxy)
            {
                LogHelper.Info("Using proxy settings on " + _configSettings.ProxyUrl);
                ICredentials creds = null;
                // Credentials are attached only for a non-blank user name; the log line shows the
                // user name, not the password.
                if (!string.IsNullOrWhiteSpace(_configSettings.ProxyUserName))
                {
                    LogHelper.Info("Using proxy settings username " + _configSettings.ProxyUserName);
                    creds = new NetworkCredential()
                    {
                        UserName = _configSettings.ProxyUserName,
                        Password = _configSettings.ProxyPassword
                    };
                }
                // The bypass list is null here, so only local addresses skip the proxy.
                return new WebProxy(_configSettings.ProxyUrl, true, null, creds);
            }
            return proxy;
        }
    }
}
