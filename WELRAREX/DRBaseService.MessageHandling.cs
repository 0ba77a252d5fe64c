/*
 * Reads JSON text from a client pipe into a NotifyMessage and dispatches on its MessageType to a
 * handler. Most handlers send a reply to the same pipe, carrying the request's Id. Login and
 * logout both go through Context.ServiceControlAPI.UpdateConfig, and a mutex makes logins run one
 * at a time. Folder, credential and domain-health tests run on a thread-pool task inside
 * Retry.DoWithRetry, so OnMessage returns before their reply is sent and the client must pair it
 * with the request by Id. After dispatch, AfterMessageHandler is raised with the parsed message.
 */
#region Libraries

using DotNetUtils.Interfaces;
using WELRAREX.DAL;
using WELRAREX.Interfaces;
using WELRAREX.Models;
using WELRAREX.PipeModels;
using DotNetUtils;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using DRCommon;
using DRCommon.DAL;
using DRCommon.Models;
using DRCommon.Pipes;
using LormeVio;
using LormeVio.Models;
using WELRAREX.DAL.Abs;
using WELRAREX.Models.FolderSelector;
using DRCommon.Models.Results;
using System.Diagnostics;
using RestSharp;
using System.Collections.Generic;
using DotNetUtils.Extensions;
using System.IO;
using WELRAREX.DAL.AESThrottleAttempt;
using WELRAREX.Models.OpSys;

#endregion

namespace WELRAREX
{
	/// <summary>
	/// Every handler reads shared state through Context, so it must be set before the first
	/// OnMessage call.
	/// </summary>
	public class MessagesHandler : IMessageHandler {

		/// <summary>
		/// DoGetLogin holds this while it parses and applies new settings, so login messages
		/// arriving on different pipes update the configuration one at a time.
		/// </summary>
		private Mutex _loginMessageSync = new Mutex(false);

        #region IMessageHandler Members
        public IAppContext Context { get; set; }

		public event AfterMessage AfterMessageHandler;

		public bool SendMessage(NotifyMessage nm) {
			return Context.NotifyAPI.SendMessage(nm);
		}

		/// <summary>
		/// Call this when incoming data is coming from the pipe
		/// </summary>
		/// <param name="str">Incoming message</param>
		/// <param name="pipeIndex">Pipe index connected to a client</param>
		public bool OnMessage(string str, int pipeIndex) {
			// Returns false only for blank input or JSON that deserializes to null. Once a message
			// is parsed it returns true, even if a handler throws, because the catch below only
			// logs. Types with no case, and REFLECT_FILES_MANAGED, do nothing more but still raise
			// AfterMessageHandler.
			if (string.IsNullOrWhiteSpace(str))
				return false;
			try {
				var nm = Utils.DeserializeJSON<NotifyMessage>(str);
				if (nm == null) {
					LogHelper.Warn("Got some data from client, but invalid JSON. Pipe {0}", pipeIndex);
					return false;
				}

				LogHelper.Info($"Got some data from client {nm.MessageType}. Pipe {pipeIndex}");
				switch (nm.MessageType) {
					// The folder, credential and domain-health test cases only queue a task and
					// return; their reply is sent later from that task.
					case NotifyMessageType.TEST_FOLDERS:
						DoTestFolders(nm.Id, pipeIndex);
						break;
					case NotifyMessageType.TEST_FOLDERS_RECURS:
						DoFullTestFolders(nm.Id, pipeIndex);
						break;
					case NotifyMessageType.GET_LAST_DATE_MAIN:
						DoGetLastDateFor(nm.Data, NotifyMessageType.RET_LAST_DATE_MAIN, nm.Id, pipeIndex);
						break;
					case NotifyMessageType.GET_LAST_DATE_MD5:
						DoGetLastDateFor(nm.Data, NotifyMessageType.RET_LAST_DATE_MD5, nm.Id, pipeIndex);
						break;

					case NotifyMessageType.GET_FILES_MANAGED:
						DoGetManagedFiles(NotifyMessageType.RET_FILES_MANAGED, nm.Id, pipeIndex);
						break;
                    case NotifyMessageType.TEST_CONNECT: 
						ReplyGeneric("I am ok", NotifyMessageType.TEST_CONNECT, nm.Id, true, pipeIndex);
						break;
					case NotifyMessageType.GET_LOGIN: //response for user authentication 
						DoGetLogin(nm, pipeIndex);
						break;
					case NotifyMessageType.GET_LOGOUT: //response for user logout
						DoLogoutAndReply(nm, pipeIndex);
						break;
					case NotifyMessageType.FILE_ADDED:
						FileAddedRemoved(nm, NotifyMessageType.NOTIFY_FILE_ADDED);
						break;
					case NotifyMessageType.FILE_REMOVED:
						FileAddedRemoved(nm, NotifyMessageType.NOTIFY_FILE_REMOVED);
						break;
					case NotifyMessageType.REFLECT_FILES_MANAGED:
						LogHelper.Info("Got {0} message from client", NotifyMessageType.REFLECT_FILES_MANAGED);
						break;
					case NotifyMessageType.GET_USER_DATA:
						DoReplyUserData(nm, pipeIndex);
						break;
					case NotifyMessageType.TEST_CREDENTIALS:
						TestCredentials(nm.Id, pipeIndex);
						break;
                    case NotifyMessageType.TEST_DOMAIN_HEALTH:
                        TestDomainAndHealth(nm.Id, pipeIndex);
                        break;
					// Clears the configuration before asking the service to close. An exception
					// from either step is swallowed.
					case NotifyMessageType.APP_CLOSING:
						try {
							DoLogout();
							Context.ServiceControlAPI.CloseApp();
						}
						catch { }
						break;
				}

				AfterMessageHandler?.Invoke(nm);
			}
			catch (Exception e) {
				LogHelper.Error("Error in DataReceived Pipe " + e.Message + " length=" + str.Length);
			}
			return true;
		}

		/// <summary>
		/// Data holds a JSON list of FileConnectDisconnect, and each entry's path is deleted from
		/// FilesDao whether the file was added or removed. A failed delete is logged and the loop
		/// goes on. A null list makes the foreach throw; the outer catch logs it and no
		/// notification is sent.
		/// </summary>
		protected void FileAddedRemoved(NotifyMessage msg, NotifyMessageType replyType) {
			try {
				var files = Utils.DeserializeJSON<List<FileConnectDisconnect>>(msg.Data);
				foreach (var file in files) {
                    LogHelper.Info($"File {file.file}, message {msg.MessageType}");
					try {
						Context.FilesDao.Delete(file.file);
					}
					catch (Exception e) {
						LogHelper.Error("Error UpdatingDB in FileAddedRemoved " + e.Message);
					}
				}
				// No pipe index is passed, and in DRBaseService.SendMessage the default of -1
				// broadcasts. Each entry maps file to FilePath and guid to FolderId.
				Context.NotifyAPI.SendMessage(new NotifyMessage() {
					MessageType = replyType,
					Success = true,
					Data = Utils.SerializeJSON(files.Select(b => new FileState() { FilePath = b.file, FolderId = b.guid }).ToList())
				});
			}
			catch (Exception e) {
				LogHelper.Error("Error in FileAddedRemoved " + e.Message);
			}
		}

		/// <summary>
		/// Passing null to UpdateConfig clears the active settings for both logout and APP_CLOSING.
		/// Failures are only logged, so DoLogoutAndReply always replies with success.
		/// </summary>
		private void DoLogout() {
			try {
				LogHelper.Info("Got new logout message");
				Context.ServiceControlAPI.UpdateConfig(null);
			}
			catch (Exception e) {
				LogHelper.Error("Error in DoLogout " + e.Message);
			}
		}

		protected void DoLogoutAndReply(NotifyMessage msg, int pipeId) {
			DoLogout();
			ReplyGeneric("", NotifyMessageType.RET_GET_LOGOUT, msg.Id, true, pipeId);
		}

		/// <summary>
		/// Builds a fresh ConfigSettings and copies only AccountType into it, so no other stored
		/// setting reaches the client. With no current settings, the reply holds a default
		/// instance.
		/// </summary>
		protected void DoReplyUserData(NotifyMessage msg, int pipeId) {
			var success = true;
			var errMsg = "";
			var data = "";
			try {
				var toSend = new ConfigSettings();
				if (Context.ConfigSettings != null) {
					toSend.AccountType = Context.ConfigSettings.AccountType;
				}
				data = Utils.SerializeJSON(toSend);
				LogHelper.Info($"DoReplyUserData for pipe {pipeId}");
			}
			catch (Exception e) {
				LogHelper.Error("Error in DoReplyUserData " + e.Message);
				success = false;
				errMsg = e.Message;
			}
			ReplyGeneric(data, NotifyMessageType.RET_USER_DATA, msg.Id, success, pipeId, errMsg);
		}

		/// <summary>
		/// Proxy use and bypass are forced off before the settings are applied. If Data
		/// deserializes to null, setting UseProxy throws and the client gets a failed RET_GET_LOGIN
		/// carrying that error. The mutex is released in finally, before the reply is written.
		/// </summary>
		protected void DoGetLogin(NotifyMessage msg, int pipeId) {
			var success = true;
			var errMsg = "";
			try {
				LogHelper.Info("DoGetLogin->try to perform the login.");
				_loginMessageSync.WaitOne();
				ConfigSettings cs = Utils.DeserializeJSON<ConfigSettings>(msg.Data);
				LogHelper.Info("Got new login message");

				cs.UseProxy = false;
				cs.BypassProxy = false;
				Context.ServiceControlAPI.UpdateConfig(cs);
			}
			catch (Exception e) {
				LogHelper.Error("Error in DoGetLogin " + e.Message);
				success = false;
				errMsg = e.Message;
			}
			finally {
				_loginMessageSync.ReleaseMutex();
			}
			ReplyGeneric("", NotifyMessageType.RET_GET_LOGIN, msg.Id, success, pipeId, errMsg);
		}

		/// <summary>
		/// Wraps data in a message that carries the request's Id and writes it only to pipeId.
		/// errorMsg stays null unless the caller passes one.
		/// </summary>
		protected void ReplyGeneric(string data, NotifyMessageType replyMessage, string Id, bool success, int pipeId, string errorMsg = null) {
			LogHelper.Debug($"ReplyGeneric {replyMessage}");
			var nm = NotifyMessage.Create(Id, replyMessage, data);
			nm.Success = success;
			nm.ErrorMessage = errorMsg;
			Context.NotifyAPI.SendMessage(nm, pipeId);
		}

		/// <summary>
		/// Copies the ManagedFiles values while holding a lock on that collection, so the
		/// serialized list matches one moment in time. With no FileWatcherProvider, the reply has
		/// success false and empty data.
		/// </summary>
		protected void DoGetManagedFiles(NotifyMessageType replyMessage, string Id, int pipeId) {
			LogHelper.Debug("DoSyncDoGetManagedFilesReport {0}", replyMessage);
			var data = "";
			var success = Context.FileWatcherProvider != null;
			if (success) {
				lock (Context.FileWatcherProvider.ManagedFiles) {
					data = Utils.SerializeJSON(Context.FileWatcherProvider.ManagedFiles.Values.ToList());
				}
				LogHelper.Info($"DoGetManagedFiles for pipe {pipeId}");
			}
			ReplyGeneric(data, replyMessage, Id, success, pipeId);
		}

		/// <summary>
		/// Looks up the operation status keyed by url. The reply reads "Last Attempt None
		/// &lt;url&gt;" when there is no status or no LastAttempt; otherwise the time is formatted
		/// by DateUtils.ToStandardDateTime.
		/// </summary>
		protected void DoGetLastDateFor(string url, NotifyMessageType replyMessage, string Id, int pipeIndex) {
			LogHelper.Debug("DoGetLastDateFor {0} {1}", url, replyMessage);
			IOperationStatus os = Context.OperationsNotify.Get(url);
			Context.NotifyAPI.SendMessage(
				NotifyMessage.Create(Id, replyMessage, string.Format("Last Attempt {0} {1}",
					os?.LastAttempt == null ? "None" : DRCommon.DateUtils.ToStandardDateTime((DateTime)os.LastAttempt),
					url)), pipeIndex);
		}

		/// <summary>
		/// Each attempt returns false without replying while Context.Urls is missing. Once it is
		/// present, one RET_DOMAIN_HEALTH_TEST reply is sent and the attempt returns true.
		/// Retry.DoWithRetry receives DateUtils.Seconds2 and 5.
		/// </summary>
		protected void TestDomainAndHealth(string Id, int pipeId) {
			LogHelper.Info("Test TestDomainAndHealth");
			Task.Run(() => {
				LogHelper.Info("Test TestDomainAndHealth->In task run");
				Retry.DoWithRetry(() => {
					LogHelper.Info("Start check domain");
					try {
						if (Context?.Urls == null) {
							return false;
						}
					}
					catch {
						return false;
					}

					var nm = NotifyMessage.Create(Id, NotifyMessageType.RET_DOMAIN_HEALTH_TEST);
					try {
						LogHelper.Info($"Start test domain {Context.ConfigSettings.ServerUrl} health {Context.Urls.Health}");
						// In RestSharp a RestRequest with no method set is a GET, and .Result
						// blocks this pool thread until the response arrives.
						var req = new RestRequest(Context.Urls.Health);
						var resp = Context.RestClient.ExecuteTaskAsync(req).Result;
						nm.Success = resp.IsSuccessful();
						LogHelper.Info($"End test domain success={nm.Success}, err={resp.ErrorMessage} " +
							$"content={resp.Content}");
						// On success, ErrorMessage carries the configured server URL; on failure
						// it holds the status code and the error text cut to 1024 characters.
						nm.ErrorMessage = nm.Success
						? Context.ConfigSettings.ServerUrl
						: $"code={resp.StatusCode} msg={resp.ErrorMessage.CutStringAndTrimIfNeeded(1024)}";
					}
					catch (Exception e) {
						LogHelper.Error("Error testing domain and health " + e.Message);
						nm.Success = false;
						nm.ErrorMessage = e.Message;
					}
					Context.NotifyAPI.SendMessage(nm, pipeId);
					return true;
				}, DRCommon.DateUtils.Seconds2, 5);
			});
		}

		/// <summary>
		/// Follows the same attempt shape as TestDomainAndHealth, with 10 as the count. The reply
		/// copies Success and Details from FileWatcherProvider.DoLogin called with retries set to
		/// 1.
		/// </summary>
		protected void TestCredentials(string Id, int pipeId) {
			LogHelper.Info("Test Credentials");
			Task.Run(() => {
				LogHelper.Info("Test Credentials->In task run");
				Retry.DoWithRetry(() => {
					LogHelper.Info("Start check credentials");
					try {
						if (Context.Urls == null) {
							return false;
						}
					}
					catch {
						return false;
					}

					var nm = NotifyMessage.Create(Id, NotifyMessageType.RET_TEST_CREDENTIALS);
					try {
						LogHelper.Info("Try to login from Test Credentials.");
						LoginResult loginResult = Context.FileWatcherProvider.DoLogin(retries: 1);
						LogHelper.Info("After try to login from Test Credentials.");
						nm.Success = loginResult.Success;
						nm.ErrorMessage = loginResult.Details;
					}
					catch (Exception e) {
						LogHelper.Error("Error testing credentials " + e.Message);
						nm.Success = false;
						nm.ErrorMessage = e.Message;
					}
					Context.NotifyAPI.SendMessage(nm, pipeId);
					return true;
				}, DRCommon.DateUtils.Seconds2, 10);
			});
		}

		/// <summary>
		/// Each attempt returns false without replying until AreFoldersReady passes. The attempt
		/// then replies with the folder list from CheckPermissionsAndFolderOnline, or, if that
		/// throws, with a failure and the exception message.
		/// </summary>
		private void DoTestFolders(string Id, int pipeId) {
			LogHelper.Info("DoTestFolders");
			Task.Run(() => {
				LogHelper.Info("DoTestFolders-run task");
				Retry.DoWithRetry(() => {
					LogHelper.Info("Start test folders task");

					if (!AreFoldersReady()) {
						return false;
					}
					var nm = NotifyMessage.Create(Id, NotifyMessageType.RET_TEST_FOLDERS);
					try {
						LogHelper.Info("Start check permissions");
						IList<FolderSettings> list = Context.FileWatcherProvider.CheckPermissionsAndFolderOnline();
						nm.Data = Utils.SerializeJSON(list.ToList());
						LogHelper.Info("DoTestFolders-after check data=" + nm.Data);
					}
					catch (Exception e) {
						LogHelper.Error("Error checking permissions err=" + e.Message);
						nm.Success = false;
						nm.ErrorMessage = e.Message;
					}
					Context.NotifyAPI.SendMessage(nm, pipeId);
					return true;
				}, DRCommon.DateUtils.Seconds2, 8);
			});
		}
        
        /// <summary>
        /// True only when Urls, FolderSettings, FileWatcherProvider and its Folders are all present
        /// and Folders is not empty. The count is read under a lock on Folders, and any exception
        /// counts as not ready.
        /// </summary>
        protected bool AreFoldersReady() {
            try {
				if (Context.Urls == null || Context.FolderSettings == null ||
					Context.FileWatcherProvider == null || Context.FileWatcherProvider.Folders == null) {
					return false;
				}
				lock (Context.FileWatcherProvider.Folders) {
					if (Context.FileWatcherProvider.Folders.Count == 0) {
						return false;
                    }
				}
            }
            catch {
                return false;
            }
            return true;
        }

		/// <summary>
		/// Has the same flow as DoTestFolders, but the reply Data is the list of error strings from
		/// GetFoldersRecursiveErrors.
		/// </summary>
		protected void DoFullTestFolders(string Id, int pipeId) {
			LogHelper.Info("DoFullTestFolders");
			Task.Run(() => {
				LogHelper.Info("DoFullTestFolders-run task");
				Retry.DoWithRetry(() => {
					LogHelper.Info("DoFullTestFolders folders task");
					if (!AreFoldersReady()) {
						return false;
					}
					var nm = NotifyMessage.Create(Id, NotifyMessageType.RET_TEST_FOLDERS_RECURS);
					try {
						LogHelper.Info("Start full folder test");
						IList<string> errs = Context.FileWatcherProvider.GetFoldersRecursiveErrors();
						nm.Data = Utils.SerializeJSON(errs.ToList());
						LogHelper.Info("DoFullTestFolders-after check data=" + nm.Data);
					}
					catch (Exception e) {
						LogHelper.Error("Error checking permissions err=" + e.Message);
						nm.Success = false;
						nm.ErrorMessage = e.Message;
					}
					Context.NotifyAPI.SendMessage(nm, pipeId);
					return true;
				}, DRCommon.DateUtils.Seconds2, 8);
			});
		}
		#endregion IMessageHandler Members

	}
}
