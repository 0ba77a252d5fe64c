/*
 * Hosts the sync app as a service. DoStart wires the shared ApplicationContext to this service and
 * its handlers, opens the pipes, and starts the sync component only for a valid login.
 * UpdateConfig stops the current component, then either logs out (credentials, config file, logout
 * message) or saves the new settings and starts again. The watcher and sync manager are rebuilt on
 * each start under one lock.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DRCommon;
using WELRAREX;
using WELRAREX.FileWatchers;
using WELRAREX.Interfaces;
using WELRAREX.Models;
using WELRAREX.PipeModels;
using WELRAREX.Providers;

namespace ZaldeNia
{
    /// <summary>
    /// The sync app as a service: the pipes to its clients, and while logged in a file watcher
    /// (the folder-settings watcher in agent mode) with a sync manager.
    /// </summary>
    public class SyncAppService : DRBaseService
    {
        private readonly bool _agentMode;
        private readonly object _componentLock = new object();

        public SyncAppService(ApplicationContext context, bool agentMode)
        {
            _agentMode = agentMode;
            AppContext = context;
            ServiceName = context.ServiceName;
        }

        private ApplicationContext Context => (ApplicationContext)AppContext;

        private bool IsLoggedIn => AppContext.ConfigSettings != null && AppContext.ConfigSettings.IsValidConfig();

        public override bool DoStart(ConfigSettings configSettings)
        {
            StopStartTimer();
            // An explicit settings object takes precedence over the stored config file; the log
            // line records only whether a login was found.
            configSettings = configSettings ?? Context.ReadConfigFile();
            LogHelper.Info("DoStart, stored login {0}", configSettings != null);
            AppContext.Init(configSettings);
            AppContext.NotifyAPI = this;
            AppContext.ServiceControlAPI = this;
            AppContext.MessageHandler = new MessagesHandler { Context = AppContext };
            AppContext.ExcelDataProvidersObject = new ExcelProvider { AppContext = AppContext };
            if (!_agentMode)
            {
                ShellExtension.LogShellExtensionStatus();
            }
            // Pipes start before the login check, so clients can connect and log in even when no
            // valid config exists.
            StartPipes();
            if (IsLoggedIn)
            {
                StartComponent();
            }
            return true;
        }

        /// <summary>
        /// Login (settings) or logout (null) from a pipe client.
        /// </summary>
        public override bool UpdateConfig(ConfigSettings configSettings)
        {
            StopComponent();
            if (configSettings == null)
            {
                AppContext.ClearCredentials();
                File.Delete(Path.Combine(AppContext.WorkingDir, AppContext.ConfigFileName));
                SendMessage(NotifyMessage.Create(Guid.NewGuid().ToString(), NotifyMessageType.GET_LOGOUT));
                return true;
            }
            AppContext.UpdateHttpAuth(configSettings);
            AppContext.CommitConfigFile(configSettings);
            StartComponent();
            return true;
        }

        /// <summary>
        /// A new watcher and sync manager, started off the caller's thread since the watcher's
        /// Init waits for the server.
        /// </summary>
        private void StartComponent()
        {
            lock (_componentLock)
            {
                // The logs manager survives stop/start cycles: it is created and initialised only
                // once, while the watcher and manager below are new on every start.
                if (AppContext.LogsManager == null)
                {
                    AppContext.LogsManager = new ServerLogsManager();
                    AppContext.LogsManager.Init(AppContext);
                }
                FileWatcherBase watcher = _agentMode ? new FileSystemEventsListenerService() : new FileSystemEventsListenerApp();
                watcher.AppContext = AppContext;
                AppContext.FileWatcherProvider = watcher;
                var manager = new SyncManagerApp { AppContext = AppContext };
                AppContext.ReportsAPI = manager;
                ServiceComponent = manager;
                // Init runs on a pool thread, so DoStart and UpdateConfig return before the server
                // answers. Start runs only when Init reports success; otherwise the component
                // stays idle, though ServiceComponent already points at it.
                Task.Run(() =>
                {
                    if (manager.Init())
                    {
                        manager.Start();
                    }
                });
            }
        }

        private void StopComponent()
        {
            lock (_componentLock)
            {
                // Null-conditional, so stopping when nothing runs, such as a logout before any
                // login, does nothing.
                ServiceComponent?.Stop();
                ServiceComponent = null;
            }
        }
    }
}
