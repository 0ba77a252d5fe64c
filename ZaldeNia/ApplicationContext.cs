/*
 * Supplies ContextBase with the desktop sync app's fixed settings, such as its service executable,
 * registry path, local database file, pipe name and per-user storage folder, and sets up the HTTP
 * client used to reach the server. Init runs the base setup, then UpdateHttpAuth, then creates the
 * cache folder. UpdateHttpAuth rebuilds the URL set and a RestClientEx that carries the session
 * and CSRF cookies from GetCookieCollection, plus matching default headers. Null settings instead
 * clear both the client and the URLs.
 */
using System;
using System.Net;
using DotNetUtils;
using WELRAREX;
using WELRAREX.Models;
using DRCommon;
using RestSharp;


namespace ZaldeNia
{
    public class ApplicationContext : ContextBase
    {
        public override string ServiceName => "DRFileSyncApp.exe";
        public override string ServiceExeName => ServiceName;
        public override string ApplicationName => "TalveZo Sync App";
        public override string DeviceType => "DESKTOP_APP";
        public override string LocalDBFileName => "SyncApp.sqlite";
        public override string SyncAppDotNetConfig => "DRFileSyncApp.exe.config";
        public override string RegPath => @"HKEY_LOCAL_MACHINE\SOFTWARE\TalveZo Sync App";
        /// <summary>
        /// Joins machine GUID, host name and user name with underscores; MachineKeyOld drops the
        /// GUID, so host "PC1" and user "ann" give "PC1_ann".
        /// </summary>
        public override string MachineKey => SystemUtils.MachineGuid() + "_" + Utils.GetHostName() + "_" + Environment.UserName;
        public override string MachineKeyOld => Utils.GetHostName() + "_" + Environment.UserName;
        /// <summary>
        /// Built on MachineKeyOld, so the example above yields "drsyncpipe1_PC1_ann".
        /// </summary>
        public override string PipeName => "drsyncpipe1_" + MachineKeyOld;
        public override string AppStoragePath => System.IO.Path.Combine(DirectoryUtils.CurrentUserFolderPath(), ApplicationName);
        /// <summary>
        /// The account type of a premium (enterprise) user.
        /// </summary>
        public string LicenseEnterprise => "enterprise";

        public override bool Init(ConfigSettings configSettings)
        {
            // The base result is ignored, so Init returns true whenever no exception is thrown.
            base.Init(configSettings);

            UpdateHttpAuth(configSettings);
            System.IO.Directory.CreateDirectory(CacheDir);

            return true;
        }

        /// <summary>
        /// The settings CommitConfigFile stored last, or null when there are none.
        /// </summary>
        public ConfigSettings ReadConfigFile()
        {
            var content = new EncryptedConfig().Read(System.IO.Path.Combine(WorkingDir, ConfigFileName), ConfigFileNamePassword);
            // Returns null when nothing could be read.
            return content == null ? null : content.DeserializeObject<ConfigSettings>();
        }

        public override CookieCollection GetCookieCollection(ConfigSettings configSettings = null)
        {
            CookieCollection cookieCollection = new CookieCollection();
            // A null argument falls back to the context's current settings.
            if (configSettings == null)
            {
                configSettings = ConfigSettings;
            }
            // Each cookie is added only when its value is not blank, so empty settings give an
            // empty collection.
            if (!String.IsNullOrWhiteSpace(configSettings.CsrfToken))
            {
                cookieCollection.Add(new System.Net.Cookie { Name = "csrftoken", Value = configSettings.CsrfToken, Domain = Utils.GetHostFromUrl(configSettings.ServerUrl) });
            }
            if (!String.IsNullOrWhiteSpace(configSettings.SessionId))
            {
                cookieCollection.Add(new System.Net.Cookie { Name = "sessionid", Value = configSettings.SessionId, Domain = Utils.GetHostFromUrl(configSettings.ServerUrl) });
            }
            return cookieCollection;
        }

        public override void UpdateHttpAuth(ConfigSettings configSettings)
        {
            _configSettings = configSettings;
            // Null settings leave no client or URLs, and nothing below runs.
            if (_configSettings == null)
            {
                _restClient = null;
                _urls = null;
                return;
            }
            _urls = new Urls(MachineKey) { ServerUrl = _configSettings.ServerUrl };
            var cookieContainer = new System.Net.CookieContainer();
            // GetCookieCollection is called without an argument, so the cookies come from the
            // ConfigSettings property rather than the parameter.
            cookieContainer.Add(new Uri(ConfigSettings.ServerUrl), GetCookieCollection());
            _restClient = new RestClientEx(ConfigSettings.ServerUrl) { CookieContainer = cookieContainer, OperationsNotify = OperationsNotify };
            _restClient.AddDefaultHeader("X-CSRFToken", ConfigSettings.CsrfToken);
            _restClient.AddDefaultHeader("referer", ConfigSettings.ServerUrl);
            // A proxy is set only when UseProxy is on.
            if (ConfigSettings.UseProxy)
            {
                _restClient.Proxy = GetProxy();
            }
        }
    }
}
