/*
 * Buffers ServerLog entries in memory and posts them as JSON batches to the server's AddLogs URL,
 * tagged with the machine key, host name and device type from the app context. Init starts a
 * one-shot timer whose handler flushes and then rearms it, so flushes never overlap and the
 * interval counts from the end of the previous flush. End stops the timer, clears its reference so
 * a late callback does nothing, and makes a final flush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using DotNetUtils;
using WELRAREX.Interfaces;
using DRCommon;
using LormeVio.Models;
using RestSharp;

namespace WELRAREX
{
    public class ServerLogsManager : LormeVio.Interfaces.ILogManager
    {
        private IAppContext _appContext;
        private List<ServerLog> _logs;
        /// <summary>
        /// Created with AutoReset off, so it fires once per Start; OnFlushLog restarts it, and End
        /// sets it to null to stop the cycle.
        /// </summary>
        private Timer _flushTimer;

        public bool Init(IAppContext appContext)
        {
            _appContext = appContext;
            _logs = new List<ServerLog>();

            _flushTimer = new Timer(DateUtils.Seconds10);
            _flushTimer.Elapsed += OnFlushLog;
            _flushTimer.Enabled = true;
            _flushTimer.AutoReset = false;
            _flushTimer.Start();

            return true;
        }

        public bool End()
        {
            try
            {
                // Stop timer
                _flushTimer.Stop();
                _flushTimer = null;
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn("Error in end");
            }

            Flush();
            return true;
        }

        public void Add(ServerLog log)
        {
            // Flush holds this same lock while it sends, so Add waits until any flush in progress
            // finishes.
            lock(_logs)
            {
                _logs.Add(log);
            }
        }


        /// <summary>
        /// Sends the list in pages of 50: with 120 entries, pages 0, 1 and 2 hold 50, 50 and 20,
        /// page 3 is empty and breaks the loop with isSent still true, and the list is cleared. If
        /// a page's send returns false the loop stops, nothing is cleared, and the next flush
        /// starts again from page 0. An empty list returns false; an exception is logged and the
        /// last isSent returned.
        /// </summary>
        public bool Flush()
        {
            var iteration = 0;
            const int take = 50;
            bool isSent = false;

            LogHelper.Debug("Flush logs");
            try
            {
                lock (_logs)
                {
                    if (!_logs.Any())
                    {
                        return isSent;
                    }

                    var logsToSend = new ServerLogs()
                    {
                        machine_id = _appContext.MachineKey,
                        machine_host = _appContext.HostName,
                        device_type = _appContext.DeviceType
                    };

                    do
                    {
                        logsToSend.logs = _logs.Skip(iteration * take).Take(take).ToList();
                        if (!logsToSend.logs.Any())
                        {
                            break;
                        }
                        isSent = Retry.DoWithRetry(() =>
                        {
                            var request = new RestRequest(_appContext.Urls.AddLogs, Method.POST)
                            {
                                Timeout = DateUtils.MillisecondsIn5Minutes,
                                ReadWriteTimeout = DateUtils.MillisecondsIn5Minutes
                            };

                            LogHelper.Debug($"Sending logs to server. Batch={iteration}");
                            request.AddParameter(Utils.APPLICATION_JSON, logsToSend.SerializeJSON<ServerLogs>(), ParameterType.RequestBody);
                            var response = _appContext.RestClient.Execute(request);
                            if (!response.IsSuccessful())
                            {
                                LogHelper.Debug($"Error sending logs to server {response.StatusCode}");
                                return false;
                            }
    
                            LogHelper.Debug("Logs sent ok.");
                            // iteration only advances after a successful post, so a repeated
                            // attempt resends the same page.
                            iteration++;
                            return true;
                        }, 
                        DateUtils.Seconds1, 
                        5);

                    } while (isSent);

                    if (isSent)
                    {
                        _logs.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"Error in Flush logs iteration={iteration}");
            }
            return isSent;
        }


        private void OnFlushLog(object source, ElapsedEventArgs e)   
        {
            try
            {
                // Null after End, so a callback already queued returns without flushing and the
                // finally block leaves the timer stopped.
                if (_flushTimer == null)
                {
                    return;
                }

                _flushTimer.Enabled = false;
                Flush();
            }
            finally
            {
                var timer = _flushTimer;
                if (timer != null)
                {
                    // Rearmed after every run, even when Flush returns false, so unsent logs are
                    // tried again on the next tick.
                    timer.Enabled = true;
                    timer.Start();
                }
            }
        }
    }
}
