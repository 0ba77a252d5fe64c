using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Excel;
using WELRAREX;
using WELRAREX.Models;
using WELRAREX.PipeModels;
using DRCommon;
using DotNetUtils;
using System.Timers;
using Microsoft.Win32;
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Linq;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Diagnostics;
using System.Net.Mime;


namespace QuameTra {
	[Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute(0)]
	[System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name="FullTrust")]
	public sealed partial class ThisAddIn {
		#region Private/Public Properties

		private void InitLog() {
			Directory.CreateDirectory(AppContext.LogPath);
			string name = "AddinTalveZo";
			string logFile = Path.Combine(AppContext.LogPath, AppContext.LogFileName);

			LogHelper.InitLogger(name);
			LogHelper.SetLevel(name, "INFO");
			LogHelper.AddAppender(name, LogHelper.CreateFileAppender("fileAppender", logFile));
		}

		private void ResetCellMenu() {
			GetCellContextMenu().Reset();
			_menuButtons.Clear();
		}

		private void Application_SheetBeforeRightClick(object Sh, Microsoft.Office.Interop.Excel.Range Target, ref bool Cancel) {
			ResetCellMenu();

			AddTalveZoMenu();
		}

		private CommandBar GetCellContextMenu() {
			return this.Application.CommandBars["Cell"];
		}
			
		private void AddMenuItem(CommandBar parent, string caption, _CommandBarButtonEvents_ClickEventHandler handler, bool enable) {
			var button = (CommandBarButton)parent.Controls.Add(MsoControlType.msoControlButton, missing, missing, missing, true);

			button.Style = MsoButtonStyle.msoButtonCaption;
			button.Caption = caption;
			button.Enabled = enable;
			button.Click += handler;
			// held while the menu shows it, so that the button and its Click handler are not collected
			_menuButtons.Add(button);
		}


		private void buttonVersionHistory_Click(CommandBarButton Ctrl, ref bool CancelDefault) {
			LogHelper.Info("buttonVersionHistory_Click");

            AddinUtils.WriteCommandToCommandsFile("history", AddinUtils.GetActiveFile());
		}

		void buttonSign_Click(CommandBarButton Ctrl, ref bool CancelDefault) {
			LogHelper.Info("buttonSign_Click");

            SignForm signForm = new SignForm();
            if (signForm.ShowDialog() == DialogResult.OK) {
                InsertCompliance(signForm.SigneeName, signForm.Description, signForm.SignFilePath);
            }
		}

		private void InsertCompliance(string signeeName, string description, string imagePath) {
			try {
				LogHelper.Info("InsertCompliance");
                Microsoft.Office.Interop.Excel.Worksheet auditSheet = null;
                Microsoft.Office.Interop.Excel.Workbook workbook = null;
                try {
					try {
						workbook = AddinUtils.GetActiveWorkbook();
                        try {
                            auditSheet = workbook.Sheets["DR_AuditLog"];
                        }
                        catch (Exception ex) {
                            ex.LogExceptionWarn("Sheet DR_AuditLog does not exists.");
                            //Ignore will add sheet after the catch.
                        }
                        if (auditSheet == null) {
							LogHelper.Info("Adding new sheet DR_AuditLog");
							// need to add it
							auditSheet = workbook.Sheets.Add(After: workbook.Sheets[workbook.Sheets.Count]);
							auditSheet.Name = "DR_AuditLog";
						}

						EnsureColumns(auditSheet);

						var nextEmptyRowIndex = GetNextEmptyRowIndex(auditSheet);
						LogHelper.Info($"NextEmpty index {nextEmptyRowIndex}");
						WriteValues(auditSheet,
							nextEmptyRowIndex,
							Guid.NewGuid().ToString(),
							signeeName,
							description,
							imagePath);

						LogHelper.Info("Saving file");
						workbook.Save();
						LogHelper.Info("Releasing COM objects");

						Marshal.FinalReleaseComObject(auditSheet);
                        Marshal.FinalReleaseComObject(workbook);
						auditSheet = null;
                        workbook = null;
						
						GC.Collect();
						GC.WaitForPendingFinalizers();
						GC.Collect();
						GC.WaitForPendingFinalizers();
					}
					catch (Exception ex) {
						ex.LogExceptionError("Error In InsertDrCompliance reading");
                    }
                }
                finally {
                    workbook = null;
                }
			}
			catch (Exception ex) {
				ex.LogExceptionError("InsertDrCompliance");
            }
		}

		private void buttonTimeDimension_Click(CommandBarButton Ctrl, ref bool CancelDefault) {
			LogHelper.Info("buttonTimeDimension_Click");

			AddinUtils.WriteCommandToCommandsFile("fileInfo", AddinUtils.GetActiveFile());
		}

		private void buttonNameVersion_Click(CommandBarButton Ctrl, ref bool CancelDefault) {
			if (!AddinUtils.GetActiveWorkbook().Saved) {
				MessageBox.Show("Please save your work before naming this version.", "TalveZo", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}

			LogHelper.Info("buttonNameVersion_Click");

			AddinUtils.WriteCommandToCommandsFile("nameVersion", AddinUtils.GetActiveFile());
		}

		private void buttonInsights_Click(CommandBarButton Ctrl, ref bool CancelDefault) {
			LogHelper.Info("buttonInsights_Click");

			AddinUtils.WriteCommandToCommandsFile("insights", AddinUtils.GetActiveFile());
		}

		private void Application_WorkbookBeforeSave(Microsoft.Office.Interop.Excel.Workbook Wb, bool SaveAsUI, ref bool Cancel) {
		}

        public SyncFileConfig GetConfig(string dir) {
            var iniText = FileUtils.GetAllFileText(Path.Combine(dir, AppContext.DrIniFile));
            return Utils.DeserializeJSON<SyncFileConfig>(iniText);
        }

		private bool IsManaged(string file) {
			if (file == null)
				return false;

			lock (_allManagedFiles) {
				string dir = Path.GetDirectoryName(file);
				string fileOnly = Path.GetFileName(file);
				var iniConfig = GetConfig(dir);

				if (iniConfig != null) {

					var entry = _allManagedFiles.Where(x => (StringUtils.CmpNoCase(x.Value.filename, fileOnly) && (x.Value.location == iniConfig.FolderID))).FirstOrDefault();
					if (entry.Value != null) {
						entry.Value.path = dir;

						return true;
					}
				}
			}

			return false;
		}

        private void Application_WorkbookActivateEventHandler(Microsoft.Office.Interop.Excel.Workbook Wb) {
        }

        #endregion
        #region Private/Public Methods

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            LogHelper.Info("ThisAddIn_Shutdown");

			try
			{
				if (_pipesTimer != null) {
					_pipesTimer.Stop();
					_pipesTimer.Dispose();
				}
			}
			catch
			{
			}
			finally
			{
				_pipesTimer = null;
			}

			try
			{
				if (_dataRequestTimer != null) {
					_dataRequestTimer.Stop();
					_dataRequestTimer.Dispose();
				}
			}
			catch
			{
			}
			finally
			{
				_dataRequestTimer = null;
			}

			try
			{
				if (_pipeClient != null) {
					_pipeClient.Stop();
				}
			}
			catch
			{
			}
			finally
			{
				_pipeClient = null;
			}
		}

		private void OnDataRequestTimer(object source, ElapsedEventArgs e) {
			try {

				#region Request file states
				//Request file states: comes always to all running processes

				//Only in case didn't get any managed files, request data from service
				if (!_gotFilesData)
					RequestData(NotifyMessageType.GET_FILES_MANAGED);
				#endregion
			}
			catch (Exception ex) {
				ex.LogExceptionWarn("Fail to request managedFilesList:");
			}

			try {
				if (!_gotUserData)
					RequestData(NotifyMessageType.GET_USER_DATA);

			} catch (Exception ex) {
				ex.LogExceptionWarn("Fail to request userData:");
			}
			finally {
				_dataRequestTimer?.Start();
			}
		}

		private bool _isPremiumUser;
		private bool _gotUserData;
		private void OnSetupPipes(object source, ElapsedEventArgs e) {
			try {
				if (_pipesTimer == null)
					return;

				//Only try to connect to pipe
				_pipesTimer.Enabled = false;

				SetupPipesThread();
			}
			catch {
			}
		}

		private void SetupPipesThread() {
			try {
				if (this._isPipeConnecting)
					return;

				LogHelper.Info("Try to connect to pipe...");
				_isPipeConnecting = true;

				//Setup event handlers
				_pipeClient.OnData += PipeClient_OnData;
				_pipeClient.OnAfterConnect += PipeClient_OnAfterConnect;
				_pipeClient.OnPipeClose += PipeClient_OnPipeClose;

				//Run pipe in separate thread
				_pipeClient.Run(AppContext.PipeName);
			}
			catch (Exception ex) {
				LogHelper.Error("Error TryConnectPipe " + ex.Message);
			}
			finally {
				_isPipeConnecting = false;
			}
		}

		private void PipeClient_OnPipeClose(string pipeName) {
			//Clean all
			try {
				//Stop reissuing getting data - only released after reconnect
				if (_dataRequestTimer != null)
					_dataRequestTimer.Enabled = false;

				OnLogout();
			}
			catch (Exception ex) {
				ex.LogExceptionError("Failed PipeClient_OnAfterConnect");
			}
		}

		private void PipeClient_OnAfterConnect(string pipeName) {
			try {
				if (_dataRequestTimer != null) {
					_dataRequestTimer.Enabled = true;
					OnDataRequestTimer(null, null);
				}
			}
			catch (Exception ex) {
				ex.LogExceptionError("Failed PipeClient_OnAfterConnect");
			}
		}

		private void PipeClient_OnData(string json) {
			if (json.IsNullOrWhiteSpace())
				return;

			try {
				var nm = Utils.DeserializeJSON<NotifyMessage>(json);
				if (nm == null)
					return;

				switch (nm.MessageType) {
					case NotifyMessageType.RET_FILES_MANAGED:
						OnUpdateManagedFiles(nm.Data);
						break;

					case NotifyMessageType.FilesConnectedToServer:
						OnAddFileFromServer(nm.Data);
						break;

					case NotifyMessageType.FilesDisconnectedFromServer:
						OnRemoveFileFromServer(nm.Data);
						break;

					case NotifyMessageType.FileAddedInExcel:
						OnAddFileLocally(nm.Data);
						break;

					case NotifyMessageType.FileRemovedFromExcel:
						OnRemoveFileLocally(nm.Data);
						break;

					case NotifyMessageType.RET_USER_DATA:
						OnGotUserData(nm.Data);
						break;

					case NotifyMessageType.GET_LOGOUT:
						OnLogout();
						break;
                    
					//Post only messages to service - ignored here
					case NotifyMessageType.GET_FILES_MANAGED:
					case NotifyMessageType.GET_USER_DATA:
						break;
				}
			}
			catch (Exception ex) {
				ex.LogExceptionError("Error PipeClient_OnData");
			}
		}

		private void OnLogout() {
			try {
				LogHelper.Info("OnLogout.");
				_isPremiumUser = false;
				_gotUserData = false;
				_gotFilesData = false;

				lock (_allManagedFiles) {
					_allManagedFiles.Clear();
				}
			}
			catch (Exception ex) {
				ex.LogExceptionError("Error OnLogout");
			}
		}


		private void OnGotUserData(string dataJson) {
			//Mark as no valid data - so that no status changes happen
			_isPremiumUser = false;

			//Deserialize data from JSON
			ConfigSettings userData = Utils.DeserializeJSON<ConfigSettings>(dataJson);
			if (userData == null)
				return;

			LogHelper.Info("OnGotUserData");
			if (!string.IsNullOrWhiteSpace(userData.AccountType)) {
				_isPremiumUser = userData.AccountType.CmpNoCase(AppContext.LicenseEnterprise);
				_gotUserData = true;

				if (_gotUserData) {
					LogHelper.Info("OnGotUserData->got valid data.");
				}
			}
		}

		private void OnAddFileFromServer(string dataJson) {
			//Deserialize allStates from JSON
			List<FileState> allStates = Utils.DeserializeJSON<List<FileState>>(dataJson);
			if (allStates == null)
				return;

			foreach (var f in allStates) {
				LogHelper.Info($"OnAddFileFromServer {f.FilePath}");

				//Add/Update local data
				AddToManagedFiles(f);
			}
		}

		private void OnRemoveFileFromServer(string dataJson) {
			//Deserialize allStates from JSON
			List<FileState> allStates = Utils.DeserializeJSON<List<FileState>>(dataJson);
			if (allStates == null)
				return;

			foreach (var f in allStates) {
				LogHelper.Info($"OnRemoveFileFromServer {f.FilePath}");

				RemoveFromManagedFiles(f);
			}
		}

		private void RemoveFromManagedFiles(FileState fileState) {
			LogHelper.Info($"RemoveFromManagedFiles {fileState.FilePath},{fileState.FolderId}");

			lock (_allManagedFiles) {
                _allManagedFiles.TryRemove(GetKey(Path.GetFileName(fileState.FilePath), fileState.FolderId), out _);
			}
		}

		private void AddToManagedFiles(FileState fileState) {
			LogHelper.Info($"AddToManagedFiles {fileState.FilePath},{fileState.FolderId}");

			//Let's update our file list
			lock (this._allManagedFiles) {
				var fileName = Path.GetFileName(fileState.FilePath);

				var key = GetKey(fileName, fileState.FolderId);

				SyncLocation syncLocation = new SyncLocation {
					filename = fileName,
					location = fileState.FolderId
				};

				_allManagedFiles.AddOrUpdate(key, syncLocation, (k, value) => {
					return syncLocation;
				});
			}
		}

		private void OnAddFileLocally(string dataJson) {
			//Deserialize fileState from JSON
			FileState fileState = Utils.DeserializeJSON<FileState>(dataJson);
			if (fileState == null)
				return;

			LogHelper.Info($"OnAddFileLocally {fileState.FilePath}");
			AddToManagedFiles(fileState);
		}

		private void OnRemoveFileLocally(string dataJson) {
			//Deserialize fileState from JSON
			FileState fileState = Utils.DeserializeJSON<FileState>(dataJson);
			if (fileState == null)
				return;

			LogHelper.Info($"OnRemoveFileLocally {fileState.FilePath}");

			RemoveFromManagedFiles(fileState);
		}

		/// <summary>
		/// key used for dictionary - location+filename
		/// location has priority to ease searches by folder id
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="location"></param>
		/// <returns></returns>
		private string GetKey(string fileName, string location) {
			return location.ToLower() + "_" + fileName.ToLower();
		}

		private void OnUpdateManagedFiles(string dataJson) {
			if (dataJson.IsNullOrWhiteSpace())
				return;

			try {
				LogHelper.Info("OnUpdateManagedFiles");
				var allSyncLocations = Utils.DeserializeJSON<List<SyncLocation>>(dataJson);
				lock (this._allManagedFiles) {
					//Easiest is to remove all and add them again
                    _allManagedFiles.Clear();
                    foreach (var syncLocation in allSyncLocations) {

                        try {
                            _allManagedFiles.AddOrUpdate(GetKey(syncLocation.filename, syncLocation.location), syncLocation, (key, oldValue) => {
                                return syncLocation;
                            });
						}
						catch {
						}
                    }

					_gotFilesData = allSyncLocations.Count > 0;
					if (_gotFilesData) 
						LogHelper.Info("OnUpdateManagedFiles->got valid data.");
				}

			} catch (Exception ex) {
				ex.LogExceptionWarn("OnUpdateManagedFiles");
			}
		}

		private void RequestData(NotifyMessageType notifyMessageType) {
			if (this._pipeClient != null) {
				try {
					if (this._pipeClient.IsConnected) {
						LogHelper.Info($"Requesting data {notifyMessageType}");
						this._pipeClient.WriteString(Utils.SerializeJSON<NotifyMessage>(NotifyMessage.Create(Guid.NewGuid().ToString(), notifyMessageType, "")));
					}
				}
				catch (Exception ex) {
					ex.LogExceptionWarn("Can't request data");
				}
			}
		}

		#endregion

		private void InternalStartup() {
			this.Startup += new System.EventHandler(this.ThisAddIn_Startup);
			this.Shutdown += new System.EventHandler(this.ThisAddIn_Shutdown);
		}

		#region VSTO generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public ThisAddIn(Microsoft.Office.Tools.Excel.ApplicationFactory factory, System.IServiceProvider serviceProvider) 
			: 
				base(factory, serviceProvider, "AddIn", "ThisAddIn")
		{
			Globals.Factory = factory;
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void Initialize() {
			base.Initialize();
			this.Application = this.GetHostItem<Microsoft.Office.Interop.Excel.Application>(typeof(Microsoft.Office.Interop.Excel.Application), "Application");
            Globals.ThisAddIn = this;
			System.Windows.Forms.Application.EnableVisualStyles();
			this.InitializeCachedData();
			this.InitializeControls();
			this.InitializeComponents();
			this.InitializeData();
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void FinishInitialization() {
			this.InternalStartup();
			this.OnStartup();
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void InitializeDataBindings() {
			this.BeginInitialization();
			this.BindToData();
			this.EndInitialization();
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeCachedData() {
			if ((this.DataHost == null)) {
				return;
			}
			if (this.DataHost.IsCacheInitialized) {
				this.DataHost.FillCachedData(this);
			}
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeData() {
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void BindToData() {
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private void StartCaching(string MemberName) {
			this.DataHost.StartCaching(this, MemberName);
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private void StopCaching(string MemberName) {
			this.DataHost.StopCaching(this, MemberName);
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private bool IsCached(string MemberName) {
			return this.DataHost.IsCached(this, MemberName);
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void BeginInitialization() {
			this.BeginInit();
			this.CustomTaskPanes.BeginInit();
			this.VstoSmartTags.BeginInit();
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void EndInitialization() {
			this.VstoSmartTags.EndInit();
			this.CustomTaskPanes.EndInit();
			this.EndInit();
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeControls() {
			this.CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
			this.VstoSmartTags = Globals.Factory.CreateSmartTagCollection(null, null, "VstoSmartTags", "VstoSmartTags", this);
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeComponents() {
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private bool NeedsFill(string MemberName) {
			return this.DataHost.NeedsFill(this, MemberName);
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void OnShutdown() {
			this.VstoSmartTags.Dispose();
			this.CustomTaskPanes.Dispose();
			base.OnShutdown();
		}

		#endregion
		
	}
}
