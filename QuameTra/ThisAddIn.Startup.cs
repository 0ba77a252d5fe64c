using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DRCommon;
using DRCommon.Pipes;
using Microsoft.Office.Core;
using WELRAREX.Models;
using ZaldeNia;

namespace QuameTra {
	/// <summary>
	/// The other half of ThisAddIn: the add-in's state, its start, the cell menu and the
	/// DR_AuditLog sheet.
	/// </summary>
	public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase {
		private const int PipesSetupDelayMs = 1000;
		private const int DataRequestIntervalMs = 5000;
		private static readonly string[] AuditColumns = { "ID", "Signee Name", "Description", "Image Path" };

		internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
		internal Microsoft.Office.Tools.SmartTagCollection VstoSmartTags;
		internal Microsoft.Office.Interop.Excel.Application Application;
		private object missing = Type.Missing;

		/// <summary>
		/// The sync app's context: the same pipe, ini file and commands file.
		/// </summary>
		internal ApplicationContext AppContext { get; } = new ApplicationContext();

		private System.Timers.Timer _pipesTimer;
		private System.Timers.Timer _dataRequestTimer;
		private ClientPipe _pipeClient;
		private ConcurrentDictionary<string, SyncLocation> _allManagedFiles = new ConcurrentDictionary<string, SyncLocation>();
		private bool _gotFilesData;
		private bool _isPipeConnecting;
		private readonly List<CommandBarButton> _menuButtons = new List<CommandBarButton>();

		private void ThisAddIn_Startup(object sender, EventArgs e) {
			InitLog();
			LogHelper.Info("ThisAddIn_Startup");

			Application.SheetBeforeRightClick += Application_SheetBeforeRightClick;
			Application.WorkbookBeforeSave += Application_WorkbookBeforeSave;
			Application.WorkbookActivate += Application_WorkbookActivateEventHandler;

			_pipeClient = new ClientPipe();

			// Restarted by OnDataRequestTimer itself, enabled while the pipe is connected.
			_dataRequestTimer = new System.Timers.Timer(DataRequestIntervalMs) { AutoReset = false };
			_dataRequestTimer.Elapsed += OnDataRequestTimer;

			// Connects once, a moment after Excel has started; the pipe client reconnects by itself.
			_pipesTimer = new System.Timers.Timer(PipesSetupDelayMs);
			_pipesTimer.Elapsed += OnSetupPipes;
			_pipesTimer.Start();
		}

		private void AddTalveZoMenu() {
			bool enable;
			try {
				enable = _isPremiumUser && IsManaged(AddinUtils.GetActiveFile());
			}
			catch (Exception ex) {
				// a folder without the ini file
				ex.LogExceptionWarn("IsManaged");
				enable = false;
			}

			var menu = GetCellContextMenu();
			AddMenuItem(menu, "Version History", buttonVersionHistory_Click, enable);
			AddMenuItem(menu, "Sign", buttonSign_Click, enable);
			AddMenuItem(menu, "Time Dimension", buttonTimeDimension_Click, enable);
			AddMenuItem(menu, "Name Version", buttonNameVersion_Click, enable);
			AddMenuItem(menu, "Insights", buttonInsights_Click, enable);
		}

		/// <summary>
		/// Writes the header row where its cells are empty.
		/// </summary>
		private void EnsureColumns(Microsoft.Office.Interop.Excel.Worksheet sheet) {
			for (int i = 0; i < AuditColumns.Length; i++) {
				var cell = sheet.Cells[1, i + 1];
				if (cell.Value2 == null)
					cell.Value2 = AuditColumns[i];
			}
		}

		/// <summary>
		/// The first row below the header whose ID cell is empty.
		/// </summary>
		private int GetNextEmptyRowIndex(Microsoft.Office.Interop.Excel.Worksheet sheet) {
			int row = 2;
			while (sheet.Cells[row, 1].Value2 != null)
				row++;
			return row;
		}

		private void WriteValues(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, string id, string signeeName, string description, string imagePath) {
			sheet.Cells[row, 1].Value2 = id;
			sheet.Cells[row, 2].Value2 = signeeName;
			sheet.Cells[row, 3].Value2 = description;
			sheet.Cells[row, 4].Value2 = imagePath;
		}
	}
}
