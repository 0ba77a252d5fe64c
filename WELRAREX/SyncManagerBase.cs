/*
 * Watches local files and keeps them in step with a server. Handlers for
 * AppContext.FileWatcherProvider events, most of them run on thread-pool tasks, turn file creates,
 * changes, renames, deletes and server polling results into SyncItemRequest entries in a shared
 * queue, with at most one entry per path. A single background thread started by Init drains that
 * queue. It runs each due item through a DRSyncer, commits successes and reschedules failures with
 * a growing delay, and it records every outcome in the local files table, a bounded report list
 * and status notifications. A timer cleans old cache files and refreshes the server connection.
 * Init must run before the other members are used, and Stop detaches the handlers, stops the
 * thread and ends the logs manager.
 */
using DotNetUtils;
using WELRAREX.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LormeVio.Models;
using WELRAREX.Interfaces;
using WELRAREX.Syncers;
using DRCommon;
using System.Timers;
using LormeVio.DB;
using WELRAREX.PipeModels;
using System.Diagnostics;
using System.Threading;

namespace WELRAREX
{
    /// <summary>
    /// Subclasses can override the retry policy (GetNextUpdateTimeForFile and
    /// FileRetryBaseDelaySeconds); everything else, including queue handling and event wiring, is
    /// fixed here.
    /// </summary>
    public abstract class SyncManagerBase: ISyncReports, IServiceComponent
    {
        /// <summary>
        /// Seconds of delay added per failed attempt when a failed item is rescheduled; see
        /// GetNextUpdateTimeForFile for how it is multiplied and capped.
        /// </summary>
        public virtual int FileRetryBaseDelaySeconds
        {
            get;
            protected set;
        } = 10;
        /// <summary>
        /// The work queue shared by the event handlers, which enqueue, and the sync thread, which
        /// dequeues and may enqueue again. AddOrUpdateTask checks Exists before enqueuing, so a
        /// path already waiting is not queued twice.
        /// </summary>
        private readonly SearchableQueue<SyncItemRequest> _syncRequests = new SearchableQueue<SyncItemRequest>();
        /// <summary>
        /// Started once by Init with this instance as its parameter; Stop joins it and aborts it if
        /// it does not exit in time.
        /// </summary>
        private Thread _syncThread;
        /// <summary>
        /// Checked at the top of every loop iteration of SyncThreadMethod; Stop sets it, and the
        /// thread exits after its current item and sleep.
        /// </summary>
        private bool _isSyncThreadStopped;

        /// <summary>
        /// Set by Stop and cleared by Init; Init checks it after the provider's Init and Start, and
        /// OnTimedEvent checks it, so a Stop that arrives during startup cuts the rest of the
        /// startup short.
        /// </summary>
        private bool _ended;
        /// <summary>
        /// Runs OnTimedEvent. Init sets AutoReset to false, and the handler re-enables the timer in
        /// its finally block, so runs never overlap and each interval is counted from the end of
        /// the previous run.
        /// </summary>
        private System.Timers.Timer _configTimer;
        /// <summary>
        /// Serializes SyncFileConfig.TryInitConfigFile across concurrent created-file tasks, since
        /// that call may rewrite the ini file. It is unnamed, so it only coordinates threads of
        /// this process.
        /// </summary>
        private readonly Mutex _rewriteIniMutex = new Mutex(false);
        protected SyncManagerBase()
        {
        }

        public IAppContext AppContext { get; set; }

        /// <summary>
        /// Rolling history of sync outcomes, filled by FinalizeTask under a lock on the list
        /// itself. Init replaces it with a new empty list, so FinalizeTask depends on Init having
        /// run.
        /// </summary>
        public List<FileReport> SyncedFilesReport
        {
            get;set;
        }


        /// <summary>
        /// Returns when a failed item may be tried again, or null to drop it; the sync thread only
        /// re-queues the item when a value comes back.
        /// </summary>
        protected virtual DateTime? GetNextUpdateTimeForFile(SyncItemRequest item)
        {
            // A duplicate file is never retried, because a null return makes the sync thread
            // discard the item.
            if (item.Result == SyncResult.DuplicateFile)
            {
                return null;
            }
            // The delay grows linearly with failures and is capped at two hours' worth of seconds.
            // With the default base of 10, the third failure gives 3 * 10 = 30 seconds; at the
            // cap, any later attempt waits the same capped time.
            return DateTime.UtcNow.AddSeconds(Math.Min(item.FailedAttempts * FileRetryBaseDelaySeconds, DateUtils.SecondsInHour * 2));
        }

        /// <summary>
        /// Wires the file watcher events, starts the provider, the sync thread and the config
        /// timer, and returns false if Stop was called while the provider was initializing or
        /// starting.
        /// </summary>
        public bool Init()
        {
            _ended = false;
            LogHelper.Info("Initializing under user " + Environment.UserName);
            SyncedFilesReport = new List<FileReport>();
            // Announces initialization to the notify channel under a fresh random id before any
            // watching begins.
            NotifyStatus(NotifyMessage.Create(Guid.NewGuid().ToString(), NotifyMessageType.InitReceived, null));
            _configTimer = new System.Timers.Timer(DateUtils.Seconds10);
            _configTimer.Elapsed += OnTimedEvent;



            // Handlers are attached before the provider's Init and Start, so events raised during
            // startup already reach this class. Stop detaches the same set.
            AppContext.FileWatcherProvider.FileChanged += fileSWatch_Changed;
            AppContext.FileWatcherProvider.FileCreated += fileSWatch_Created;
            AppContext.FileWatcherProvider.FileRenamed += fileSWatch_Renamed;
            AppContext.FileWatcherProvider.FileWatchError += fileSWatch_Error;
            AppContext.FileWatcherProvider.FileDeleted += fileSWatch_Deleted;
            AppContext.FileWatcherProvider.FileChangedPolling += fileSWatch_ChangedPolling;
            AppContext.FileWatcherProvider.FileDisconnectedFromServer += fileDisconnectedFromServer;
            AppContext.FileWatcherProvider.FileConnectedFromServer += fileConnectedFromServer;
            AppContext.FileWatcherProvider.FileConfigUpdatedFromServer += fileConfigUpdatedFromServer;


            LogHelper.Info("Initializing FileSystem Events Listener");

            AppContext.FileWatcherProvider.Init();
            // Stop may run on another thread while the provider initializes; _ended lets startup
            // end here without starting the listener or the sync thread.
            if (_ended)
            {
                return false;
            }
            LogHelper.Info("Starting FileSystem Events Listener");
            AppContext.FileWatcherProvider.Start();
            if (_ended)
            {
                return false;
            }

            LogHelper.Info("Starting the sync thread");
            _isSyncThreadStopped = false;
            // SyncThreadMethod is static, so the instance is handed over as the thread parameter
            // and cast back inside.
            _syncThread = new Thread(SyncThreadMethod);
            _syncThread.Start(this);
            // The flag is set after Start; it only affects whether the thread keeps the process
            // alive at exit.
            _syncThread.IsBackground = true;

            _configTimer.Enabled = true;
            // With AutoReset false the timer fires once; OnTimedEvent restarts it in its finally
            // block to form the periodic cycle.
            _configTimer.AutoReset = false;
            _configTimer.Start();
            // Runs one cleanup and connection update right away on the calling thread, so the
            // first pass does not wait for the timer interval.
            OnTimedEvent(null, null);


            // The message handler is optional; when it is present, some incoming messages trigger
            // an immediate server poll.
            if (AppContext.MessageHandler != null)
            {
                AppContext.MessageHandler.AfterMessageHandler += MessageHandler_AfterMessageHandler;
            }
            return true;
        }

        /// <summary>
        /// Runs after a message has been handled and forces a server poll for the three message
        /// types below; all other types are ignored.
        /// </summary>
        private void MessageHandler_AfterMessageHandler(NotifyMessage msg)
        {
            if (AppContext.FileWatcherProvider == null)
            {
                return;
            }
            if (msg.MessageType == NotifyMessageType.RefreshTasks ||
                msg.MessageType == NotifyMessageType.RefreshMyCloudTree ||
                msg.MessageType == NotifyMessageType.ChangeQuotaPath)
            {
                LogHelper.Info($"Got {msg.MessageType}, Force polling request");
                AppContext.FileWatcherProvider.DoServerPollingNow();
            }
        }
        /// <summary>
        /// Deletes files in the cache directory that the provider accepts for sync and that are
        /// more than one day old, and stops at the first accepted file that is newer.
        /// </summary>
        private void CleanOldFiles()
        {
            try
            {
                var files = DirectoryUtils.GetFilesByLastModifiedFile(AppContext.CacheDir, DirectoryUtils.WILDCARD);
                var utcNow = DateTime.UtcNow;
                foreach (var file in files)
                {
                    try
                    {
                        // Files the provider does not accept for sync are passed over without
                        // affecting the loop, so only accepted files can delete or end the scan.
                        if (AppContext.FileWatcherProvider.IsValidFileForSync(file.FullName))
                        {
                            // TimeSpan.Days counts whole days only, so a file 47 hours old gives 1
                            // and is kept (and ends the scan through the else branch), while one
                            // 48 hours old gives 2 and is deleted.
                            if ((utcNow - file.LastWriteTimeUtc).Days > 1)
                            {
                                FileUtils.SafeDeleteFile(file.FullName);
                            }
                            else
                            {
                                // Leaving at the first recent file depends on the listing order
                                // from GetFilesByLastModifiedFile; files after this point are not
                                // examined in this pass.
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("Error in deleting old file " + file.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error in CleanOldFiles");
            }
        }
        /// <summary>
        /// The single consumer of the queue. Each pass takes the head item, re-queues it if it is
        /// not yet due, skips it if the local DB already holds the same date, and otherwise syncs
        /// it and commits it or schedules a retry. Every pass ends in the finally block, which
        /// records the outcome and sleeps.
        /// </summary>
        private static void SyncThreadMethod(object param)
        {
            LogHelper.Info("Start thread for syncing files");
            SyncManagerBase parent = (SyncManagerBase)param;
            // Declared outside the loop so the catch and finally blocks can see the item and
            // result of the current pass; the finally block resets both to null.
            SyncItemRequest queueItem = null;
            SyncItemRequest result = null;

            while (!parent._isSyncThreadStopped)
            {
                // Default pause between items in milliseconds; branches below raise it to 1500 for
                // an empty queue or lower it to 0 to move straight on after a skipped item.
                int sleepTime = 10;
                try
                {
                    /*Check if there is a file*/
                    if (parent._syncRequests.IsEmpty())
                    {
                        sleepTime = 1500;
                        // A continue inside the try still runs the finally block, so the 1500 ms
                        // sleep happens there, and FinalizeTask returns at once because both
                        // values are null.
                        continue;
                    }
                    queueItem = parent._syncRequests.Dequeue();
                    if (queueItem == null)
                    {
                        LogHelper.Warn("Failed to get queue item");
                        continue;
                    }
                    // An item that is not yet due goes to the back of the queue, so a waiting
                    // retry does not block items behind it; the next pass follows the usual 10 ms
                    // pause.
                    if (!queueItem.IsTimeForItem())
                    {
                        parent._syncRequests.Enqueue(queueItem);
                        LogHelper.Debug($"Not a time for the item {queueItem.FilePath}. next={queueItem.NextSyncTime}");
                        continue;
                    }
                    // Logs the queue size only at exact multiples of 1000 (1000, 2000, ...); an
                    // empty count of 0 is excluded by the second test.
                    int sz = parent._syncRequests.Count();
                    if (sz % 1000 == 0 && sz >= 1000)
                    {
                        LogHelper.Info($"Items in queue {sz}");
                    }

                    /*Upload the file to the server*/
                    queueItem.InitFileLastWrite();
                    // For requests that use cached dates, the provider's local DB decides whether
                    // this modified time still needs a sync. A skipped item is dropped without
                    // retry or FinalizeTask, because result stays null.
                    if (queueItem.UseCachedDates && !parent.AppContext.FileWatcherProvider.IsValidFileFromLocalDB(queueItem.FilePath, queueItem.FileModifiedTime))
                    {
                        sleepTime = 0;
                        LogHelper.Debug("Skip. File " + queueItem.FilePath + " already synced with same date.");
                        continue;
                    }
                    queueItem.Init();

                    LogHelper.Info($"Queue Count={sz} Task starting {queueItem.FilePath} changed date {queueItem.FileModifiedTime}");
                    // Blocks this thread until the sync finishes. The returned object is the same
                    // request as queueItem, so its result fields were filled in place by SyncFile.
                    result = parent.StartSyncTask(queueItem);
                    if (result.IsCompletedOrNotRelevant)
                    {
                        LogHelper.Info($"Task succeeded res={result.Result} {queueItem.FilePath}");
                        // Success, or an outcome judged not relevant, is committed to the provider
                        // with the file's modified time, the document id and the server record
                        // time.
                        parent.AppContext.FileWatcherProvider.CommitFile(queueItem.FilePath, queueItem.FileModifiedTime, queueItem.ResultDocumentId, result.RecordModifiedTime);
                    }
                    else
                    {  /*Failed.*/
                        // A failure raises the attempt count before the next time is computed, so
                        // the first failure already waits one base delay.
                        queueItem.FailedAttempts++;
                        queueItem.NextSyncTime = parent.GetNextUpdateTimeForFile(queueItem);
                        if (queueItem.NextSyncTime.HasValue)
                        {
                            parent._syncRequests.Enqueue(queueItem);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // queueItem may still be null if Dequeue itself threw; the log then shows an
                    // empty file name.
                    var fileName = queueItem != null ? queueItem.FilePath : "";
                    ex.LogExceptionError("Error in sync items loop file=" + fileName);
                    continue;
                }
                finally
                {
                    // Runs for every pass, including continue and exceptions, but FinalizeTask
                    // does nothing unless both an item and a result exist, which is only after
                    // StartSyncTask returned.
                    parent.FinalizeTask(queueItem, result);
                    queueItem = null;
                    result = null;
                    if (sleepTime > 0)
                    {
                        Thread.Sleep(sleepTime);
                    }
                }
            }
            try
            {
                LogHelper.Info("Start clear the queue.");
                // Once stopped, any requests still waiting are dropped rather than kept for a
                // later run.
                parent._syncRequests.Clear();
                LogHelper.Info("End clear the queue");
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error clearing queue");
            }
            LogHelper.Info("End thread");
        }

        /// <summary>
        /// Records a finished sync: always in the local files table, and for non-duplicate results
        /// also in the report list, a FileSynced notification and, for failures, a server log
        /// entry. It then announces FinishedSyncing when the queue is empty.
        /// </summary>
        private void FinalizeTask(SyncItemRequest item, SyncItemRequest result)
        {
            if (item == null || result == null)
            {
                return;
            }
            this.AppContext.FilesDao.AddOrUpdate(DBFile.Create(item, result));
            if (result.Result != SyncResult.DuplicateFile)
            {
                FileReport report = null;
                lock (SyncedFilesReport)
                {
                    // Removing one entry when the count is over 2000 and then adding one keeps the
                    // list at no more than 2001 entries, dropping the oldest first.
                    if (SyncedFilesReport.Count > 2000)
                    {
                        SyncedFilesReport.RemoveAt(0);
                    }
                    report = new FileReport()
                    {
                        DocumentId = item.ResultDocumentId,
                        FilePath = item.FilePath,
                        Result = result.Result,
                        UTCTime = DateTime.UtcNow,
                        UTCTimeStamp = DateUtils.UnixTimestampLong(DateTime.UtcNow),
                        ErrorInfo = result.LastError,
                        FolderId = item.SyncFileConfig?.FolderID
                    };
                    SyncedFilesReport.Add(report);
                }

                // The report built under the lock is serialized outside it, so the lock is held
                // only for the list change.
                NotifyStatus(new NotifyMessage()
                {
                    MessageType = NotifyMessageType.FileSynced,
                    Data = Utils.SerializeJSON(report),
                    Success = result.IsSuccess
                });
                TrySendLogReport(item, result);
            }
            // The check follows every finalized item, so FinishedSyncing is sent each time the
            // queue drains, not once per run.
            if (_syncRequests.IsEmpty())
            {
                NotifyStatus(new NotifyMessage()
                {
                    MessageType = NotifyMessageType.FinishedSyncing,
                    Success = true
                });
            }
        }
        /// <summary>
        /// Sends a server error log entry for a failed sync only; successes return at once. The
        /// text is the result's help string, followed by the message parsed from the item's
        /// LastError when that parses as a server error with a non-blank message.
        /// </summary>
        private void TrySendLogReport(SyncItemRequest item, SyncItemRequest result)
        {
            if (result.IsSuccess)
            {
                return;
            }
            string status = result.ToHelpString();
            // From the sync thread, item and result are the same request object, so item.LastError
            // here is the error that SyncFile filled in.
            var err = ServerError.TryLoadFromJson(item.LastError);
            if (err != null && !string.IsNullOrWhiteSpace(err.Message))
            {
                status += err.Message;
            }
            try
            {
                var log = new ServerLog()
                {
                    action = ServerLogs.ERROR_LOG,
                    file_name = Path.GetFileName(item.FilePath),
                    location = item.SyncFileConfig?.FolderID,
                    text = status
                };
                LogHelper.Debug("TrySendLogReport text=" + log.text + " file_name=" + log.file_name + " location=" + log.location);
                // Failures while building or adding the log entry are only logged locally, so
                // reporting never breaks FinalizeTask.
                this.AppContext.LogsManager.Add(log);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("TrySendLogReport " + item.FilePath);
            }
        }
        /// <summary>
        /// Shuts down in order: mark ended, dispose the timer, end the watcher and detach handlers,
        /// signal the sync thread and wait for it, then end the logs manager. It returns true even
        /// when a step failed and was logged.
        /// </summary>
        public bool Stop()
        {
            LogHelper.Info("SyncManager, start stopping");

            // Set first, so a concurrent Init or timer run sees it before the resources they use
            // are torn down.
            _ended = true;
            try
            {
                if (_configTimer != null)
                {
                    _configTimer.Stop();
                    _configTimer.Dispose();
                    // Clearing the field lets OnTimedEvent see there is no timer to restart.
                    _configTimer = null;
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("ConfigTimer end error");
            }
            try
            {
                if (AppContext?.FileWatcherProvider != null)
                {
                    // The provider is ended before its events are detached.
                    AppContext.FileWatcherProvider.End();
                    AppContext.FileWatcherProvider.FileChanged -= fileSWatch_Changed;
                    AppContext.FileWatcherProvider.FileCreated -= fileSWatch_Created;
                    AppContext.FileWatcherProvider.FileRenamed -= fileSWatch_Renamed;
                    AppContext.FileWatcherProvider.FileWatchError -= fileSWatch_Error;
                    AppContext.FileWatcherProvider.FileDeleted -= fileSWatch_Deleted;
                    AppContext.FileWatcherProvider.FileDisconnectedFromServer -= fileDisconnectedFromServer;
                    AppContext.FileWatcherProvider.FileConnectedFromServer -= fileConnectedFromServer;
                    AppContext.FileWatcherProvider.FileChangedPolling -= fileSWatch_ChangedPolling;
                    AppContext.FileWatcherProvider.FileConfigUpdatedFromServer -= fileConfigUpdatedFromServer;
                }
                if (AppContext?.MessageHandler != null)
                {
                    AppContext.MessageHandler.AfterMessageHandler -= MessageHandler_AfterMessageHandler;
                }

                // The loop reads this flag only between items, so the running upload, if any,
                // still completes unless the join below times out.
                _isSyncThreadStopped = true;
                if (_syncThread != null)
                {
                    LogHelper.Info("Waiting for sync thread to exit");
                    // The sync thread gets 100 seconds to finish its current item before it is
                    // aborted. StartSyncTask waits for a single upload until it ends.
                    if (!_syncThread.Join(100000))
                    {
                        try
                        {
                            LogHelper.Warn("Failed to wait for sync thread. Abort thread.");
                            _syncThread.Abort();
                        }
                        catch (Exception ex)
                        {
                            ex.LogExceptionError("Exception in abort thread stop");
                        }
                    }
                    LogHelper.Info($"Done Waiting for thread -> thread state {_syncThread.ThreadState}");
                }

                // The logs manager is ended and dropped, so server log entries added later by
                // TrySendLogReport would find no manager.
                AppContext.LogsManager?.End();
                AppContext.LogsManager = null;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Exception in stop");
            }
            return true;
        }
        /// <summary>
        /// Runs one sync through a new DRSyncer and returns whether the upload happened. The caller
        /// uses the request fields, which the finally block fills from the syncer on every path
        /// once the syncer exists, and not this return value.
        /// </summary>
        private bool SyncFile(SyncItemRequest r)
        {
            // Both early returns here happen before the syncer exists, so the request's result
            // fields keep whatever they held before this call.
            if (r.SyncFileConfig == null)
            {
                LogHelper.Warn("Sync file " + r.FilePath + " is missing config file.");
                return false;
            }

            // Auto-sync folders skip the provider's validity check; every other file must pass it.
            if (!r.SyncFileConfig.AutoSync && !AppContext.FileWatcherProvider.IsValidFileForSync(r.FilePath))
            {
                return false;
            }
            IFileSync syncer = new DRSyncer() { Context = AppContext, FileSyncRequest = r };
            bool syncable = false;
            try
            {
                if (!syncer.InitSync())
                {
                    // syncable is still false here, so a failed InitSync returns false, and the
                    // finally block still records the syncer's state.
                    return syncable;
                }
                syncable = syncer.IsSyncable();
                if (!syncable)
                {
                    // In an auto-sync folder, a missing server file is still synced, so the sync
                    // creates it instead of skipping it.
                    if (r.SyncFileConfig.AutoSync && syncer.Result == SyncResult.ServerFileNotFound)
                    {
                        syncable = true;
                        LogHelper.Info("Got ServerFileNotFound, but file is autoSync. Need to create file box.");
                    }
                }
                if (!syncable)
                {
                    return false;
                }
                // Tells the client which file is about to upload, with SyncingFile as a
                // provisional result, before the blocking Sync call.
                NotifyStatus(new NotifyMessage()
                {
                    MessageType = NotifyMessageType.SyncingFile,
                    Data = Utils.SerializeJSON(new FileReport() { FilePath = r.FilePath, FolderId = r.SyncFileConfig.FolderID, Result = SyncResult.SyncingFile, UTCTimeStamp = DateUtils.UnixTimestampLong(DateTime.UtcNow) }),
                    Success = true
                });
                if (!syncer.Sync())
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the syncer's status and result and swallowed;
                // execution then falls through to return false after the finally block.
                ex.LogExceptionError($"Error syncing file {r.FilePath}, status {syncer.Status}, result {syncer.Result}");
            }
            finally
            {
                // FillResult runs before FinalizeSync, so the result is copied while the syncer is
                // still in its post-sync state.
                r.FillResult(syncer);
                syncer.FinalizeSync();
            }
            return false;
        }

        /// <summary>
        /// Runs SyncFile on a task and waits for it, returning the request carried as the task
        /// state with its result fields filled.
        /// </summary>
        private SyncItemRequest StartSyncTask(SyncItemRequest r)
        {
            Task task = Task.Factory.StartNew((obj) =>
            {
                SyncFile(r);
            }, r);
            // The wait lasts until the sync ends, so the request is not finalized or queued again
            // while the task still fills it. AsyncState is the same request object r that was
            // passed in.
            task.Wait();

            var ret = task.AsyncState as SyncItemRequest;
            LogHelper.Info(string.Format("File={0} task result={1} document={2} attempts={3}", ret.FilePath, ret.Result, ret.ResultDocumentId, ret.FailedAttempts));
            return ret;
        }


        /// <summary>
        /// Queues a path for syncing, due now. A path already in the queue is left as it is, with
        /// its existing due time and UseCachedDates flag.
        /// </summary>
        private void AddOrUpdateTask(string filePath, bool autoSync, bool useCachedDates = true)
        {
            // Non-auto-sync paths must pass the provider's validity check; auto-sync callers skip
            // it.
            if (!autoSync && !AppContext.FileWatcherProvider.IsValidFileForSync(filePath))
            {
                return;
            }
            try
            {
                if (_syncRequests.Exists(filePath))
                {
                    return;
                }
                // NextSyncTime set to now makes the item due at once in the sync thread's
                // IsTimeForItem check.
                _syncRequests.Enqueue(new SyncItemRequest()
                {
                    FilePath = filePath,
                    NextSyncTime = DateTime.UtcNow,
                    Status = SyncStatus.Created,
                    UseCachedDates = useCachedDates
                });
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("AddOrUpdateTask->Exception " + filePath);
            }
        }


        /// <summary>
        /// Handles a delete on a thread-pool task. A non-Excel path is treated as a folder or ini
        /// file, and only the ini name matters. A valid Excel file loses its DB record and is
        /// queued so the sync thread processes the missing file.
        /// </summary>
        private void fileSWatch_Deleted(object sender, FileSystemEventArgs arg)
        {
            var fullPath = arg.FullPath;
            var fileName = arg.Name;
            LogHelper.Debug("Deleted " + fullPath + " " + fileName);

            Task.Run(() =>
            {
                if (!ExcelUtils.IsExcelFile(fullPath))
                {
                    /*Seems to be directory deleted*/
                    try
                    {
                        // The ini file name is compared case-insensitively; a deleted ini is
                        // handed to the provider's deleted-config list, and any other non-Excel
                        // path is ignored.
                        if (StringUtils.CmpNoCase(Path.GetFileName(fileName), this.AppContext.DrIniFile))
                        {
                            AppContext.FileWatcherProvider.AddToDeletedConfigFiles(fullPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("Exception in fileSWatch_Deleted " + fullPath);
                    }
                    return;
                }
                if (!AppContext.FileWatcherProvider.IsValidFileForSync(fullPath))
                {
                    LogHelper.Info("File deleted, but not relevant " + fullPath);
                    return;
                }
                LogHelper.Info("File deleted " + fullPath);

                try
                {
                    // The DB record is removed before queuing, so a cached-date check cannot treat
                    // the path as already synced.
                    this.AppContext.FilesDao.Delete(fullPath);
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("Error UpdatingDB in fileSWatch_Deleted");
                }
                AddOrUpdateTask(fullPath, false);
            });
        }
        /// <summary>
        /// Removes the local DB rows for files the server disconnected, one file at a time so one
        /// failure does not stop the rest, and then forwards the full list to the message handler
        /// whether or not the rows were removed.
        /// </summary>
        private void fileDisconnectedFromServer(List<FileReport> filesList)
        {
            try
            {
                foreach (var r in filesList)
                {
                    try
                    {
                        this.AppContext.FilesDao.DeleteByLocationAndFile(r.FilePath, r.FolderId);
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("Error UpdatingDB in fileDisconnectedFromServer " + r.FilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error UpdatingDB in fileSWatch_Deleted");
            }
            this.AppContext.MessageHandler?.SendMessage(new NotifyMessage()
            {
                Success = true,
                MessageType = NotifyMessageType.FilesDisconnectedFromServer,
                Data = Utils.SerializeJSON(filesList)
            });

        }

        /// <summary>
        /// Queues every file in a server config update as a non-auto-sync request, so each must
        /// pass the validity check. Progress is logged every 500 files and at the end; for example,
        /// 1200 files log at 500, 1000 and 1200.
        /// </summary>
        private void fileConfigUpdatedFromServer(List<FileReport> files)
        {
            int totalFiles = files.Count;
            int processedFiles = 0;
            foreach (var it in files)
            {
                processedFiles++;
                LogHelper.Debug("Force adding file for sync " + it.FilePath);
                AddOrUpdateTask(it.FilePath, false);
                if ((processedFiles % 500) == 0 || processedFiles >= totalFiles)
                {
                    LogHelper.Info($"Added {processedFiles} of {totalFiles} files to queue.");
                }
            }
        }

        /// <summary>
        /// Forwards the files the server reconnected to the message handler, if one is set; no
        /// local state changes.
        /// </summary>
        private void fileConnectedFromServer(List<FileReport> filesList)
        {
            this.AppContext.MessageHandler?.SendMessage(new NotifyMessage()
            {
                Success = true,
                MessageType = NotifyMessageType.FilesConnectedToServer,
                Data = Utils.SerializeJSON(filesList)
            });
        }

        /// <summary>
        /// Handles a create on a thread-pool task. Directories are ignored. A new ini file in a
        /// non-auto-sync folder registers the directory with the provider, and a new Excel file is
        /// queued once a sync config for its folder exists or can be created.
        /// </summary>
        private void fileSWatch_Created(object sender, FileSystemEventArgs arg)
        {
            var fullPath = arg.FullPath;
            LogHelper.Debug("Created " + fullPath);

            Task.Run(() =>
            {
                try
                {
                    if (Directory.Exists(fullPath))
                    {
                        LogHelper.Info("Directory Created " + fullPath + ", do nothing");
                        return;
                    }
                    if (StringUtils.CmpNoCase(Path.GetFileName(fullPath), this.AppContext.DrIniFile))
                    {
                        var directory = Path.GetDirectoryName(fullPath);
                        var cfg = SyncFileConfig.GetConfig(directory);
                        // Only ini files in folders with a config that is not auto-sync are handed
                        // to the provider; a missing config or an auto-sync folder is left alone.
                        if (cfg != null && !cfg.AutoSync)
                        {
                            LogHelper.Info("Dr ini file is created " + fullPath + " -> need to update the directory in 30 seconds.");
                            this.AppContext.FileWatcherProvider.TryAddLocalDirectory(directory);
                        }
                        return;
                    }
                    if (ExcelUtils.IsExcelFile(fullPath))
                    {

                        LogHelper.Info("File created " + fullPath);
                        var directory = Path.GetDirectoryName(fullPath);
                        SyncFileConfig cfg = null;
                        try
                        {
                            // The mutex is released in the finally block, so an exception from
                            // TryInitConfigFile cannot leave other created-file tasks blocked.
                            this._rewriteIniMutex.WaitOne();
                            /*This call might rewrite the ini file, so I need a lock on it.*/
                            cfg = SyncFileConfig.TryInitConfigFile(directory);
                        }
                        finally
                        {
                            this._rewriteIniMutex.ReleaseMutex();
                        }
                        if (cfg == null)
                        {
                            var folder = this.AppContext.FileWatcherProvider.GetFolderRootSettings(directory);
                            if (folder == null)
                            {
                                LogHelper.Info("Folder " + directory + " is not managed.");
                            }
                            else if (folder.AutoSync && folder.FolderIncludeSub)
                            {
                                /*Folder is managed but ini file doesn't exist, and there is now a new file because there were no supported files before. Need to create the ini file*/
                                cfg = SyncFileConfig.WriteIniFromSyncLocation(directory, true, null);
                            }
                            else
                            {
                                LogHelper.Info($"Folder {directory} is not managed -> AutoSync={folder.AutoSync} FolderIncludeSub={folder.FolderIncludeSub}");
                            }
                        }
                        if (cfg != null)
                        {
                            // useCachedDates is false, so the sync thread syncs the new file
                            // without consulting the local DB's stored date.
                            FileChangedImpl(fullPath, cfg.AutoSync, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("Error in file/directory created event " + fullPath);
                }


            });
        }


        /// <summary>
        /// Sorts a rename into one of four cases, in this order: a content change such as a save
        /// through rename, a file rename, an ini rename, or a folder rename. Only the first
        /// matching case is handled.
        /// </summary>
        private void fileSWatch_Renamed(object sender, FileSystemEventArgs arg)
        {
            // For arguments that are not RenamedEventArgs, both paths are null.
            var renamedArgs = arg as RenamedEventArgs;
            var fullPath = renamedArgs?.FullPath;
            var oldFullPath = renamedArgs?.OldFullPath;

            LogHelper.Debug("Renamed " + fullPath + ", " + oldFullPath);

            Task.Run(() =>
            {
                if (AppContext.FileWatcherProvider.IsFileChanged(fullPath, oldFullPath))
                {
                    LogHelper.Info("File changed in rename event new=" + fullPath + " old=" + oldFullPath);
                    // A rename the provider sees as a content change is queued like an ordinary
                    // change under the new path.
                    AddOrUpdateTask(fullPath, false);
                    return;
                }
                if (AppContext.FileWatcherProvider.IsFileRenamed(fullPath, oldFullPath))
                {
                    LogHelper.Info("File Renamed from " + oldFullPath + " to " + fullPath + ", add the old file to polling");
                    // The local records for both paths are cleared only after the server-side
                    // rename succeeds; if it fails, nothing else happens.
                    if (AppContext.FileWatcherProvider.RenameFileBox(oldFullPath, fullPath))
                    {
                        /*Update a file after file box renamed*/
                        LogHelper.Info("Ok rename file, from " + oldFullPath + " to " + fullPath + ".");

                        try
                        {
                            AppContext.FilesDao.Delete(oldFullPath);
                            AppContext.FilesDao.Delete(fullPath);
                        }
                        catch (Exception ex)
                        {
                            ex.LogExceptionError("Error UpdatingDB in fileSWatch_Renamed");
                        }
                    }
                    return;
                }

                /*Seems to be a dir event*/
                if (StringUtils.CmpNoCase(Path.GetFileName(oldFullPath), this.AppContext.DrIniFile))
                {
                    LogHelper.Info("Dr ini file renamed new=" + fullPath + " old=" + oldFullPath);
                    // Renaming an ini file away is handled like deleting it, using the old path.
                    AppContext.FileWatcherProvider.AddToDeletedConfigFiles(oldFullPath);
                    return;
                }
                if (Directory.Exists(fullPath))
                {
                    var oldDir = oldFullPath;
                    if (AppContext.FileWatcherProvider.RenameFolder(oldDir, fullPath))
                    {
                        try
                        {
                            // Records under the old directory are removed, and every file under
                            // the new path is then queued, so each is re-checked at its new
                            // location.
                            AppContext.FilesDao.DeleteByDirectory(oldDir);
                        }
                        catch (Exception ex)
                        {
                            ex.LogExceptionError("Error UpdatingDB for directory in fileSWatch_Renamed");
                        }

                        LogHelper.Info("Folder Renamed from " + oldDir + " to " + fullPath + ", add the old files to polling");
                        foreach (var it in AppContext.FileWatcherProvider.GetFilesUnderDirectory(fullPath))
                        {
                            AddOrUpdateTask(it, false);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Logs watcher errors and swallows anything thrown while logging, so this handler never
        /// throws back into the watcher.
        /// </summary>
        private void fileSWatch_Error(object sender, ErrorEventArgs arg)
        {
            try
            {
                var sWatch = sender as FileSystemWatcher;
                LogHelper.Warn($"File watch error {arg.GetException()} {sWatch?.Path}");
            }
            catch
            {
            }
        }
        /// <summary>
        /// Polling results are handled on the calling thread and use cached dates, so the sync
        /// thread compares each file with the local DB before uploading it.
        /// </summary>
        private void fileSWatch_ChangedPolling(object sender, FileState e)
        {
            LogHelper.Debug($"Changed Polling {e.FilePath} autoSync={e.AutoSyncFolder}");
            FileChangedImpl(e.FilePath, e.AutoSyncFolder, true);
        }


        /// <summary>
        /// A change event is moved to a thread-pool task and treated as not auto-sync and without
        /// cached dates, so a valid changed file is synced even if the DB already holds its date.
        /// </summary>
        private void fileSWatch_Changed(object sender, FileSystemEventArgs e)
        {
            var fullPath = e.FullPath;
            LogHelper.Debug("Changed " + fullPath);
            Task.Run(() =>
            {
                FileChangedImpl(fullPath, false, false);
            });
        }
        /// <summary>
        /// Common entry for change events: the path is checked for sync validity unless autoSync is
        /// set and is then queued with the given cached-date flag.
        /// </summary>
        private void FileChangedImpl(string fullPath, bool autoSync, bool useCachedDates)
        {
            if (!autoSync && !AppContext.FileWatcherProvider.IsValidFileForSync(fullPath))
            {
                return;
            }
            LogHelper.Debug($"File Changed {fullPath} autoSync={autoSync}");
            AddOrUpdateTask(fullPath, autoSync, useCachedDates);
        }


        /// <summary>
        /// Timer handler, also called once directly by Init: it pauses the timer, removes old cache
        /// files, refreshes the provider's server connection and re-arms the timer.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                if (_ended)
                {
                    LogHelper.Debug("ConfigTimer->the component ended.");
                    return;
                }
                if (_configTimer == null)
                {
                    return;
                }
                // Disabling the timer while the work runs keeps runs from overlapping, because the
                // timer is only re-armed in the finally block below.
                _configTimer.Enabled = false;
                this.CleanOldFiles();
                AppContext.FileWatcherProvider.UpdateConnection();
            }
            finally
            {
                // The field is read once into a local, so a Stop that clears it during this block
                // cannot cause a null dereference. The finally block also runs on the early
                // returns above, so after _ended is set the timer is still re-armed unless Stop
                // has already cleared the field.
                var timer = _configTimer;
                if (timer != null)
                {
                    timer.Enabled = true;
                    timer.Start();
                }
            }

        }

        /// <summary>
        /// All startup work happens in Init, so this always reports success.
        /// </summary>
        public bool Start()
        {
            return true;
        }

        /// <summary>
        /// Sending notification to the extension / user.
        /// </summary>
        /// <param name="msg"></param>
        private void NotifyStatus(NotifyMessage msg)
        {
            try
            {
                // Failures are swallowed, so a broken notify channel never stops the sync thread
                // or an event task; when NotifyAPI is null, nothing is sent.
                AppContext.NotifyAPI?.SendMessage(msg, -1);
            }
            catch
            {
            }
        }
    }
}
