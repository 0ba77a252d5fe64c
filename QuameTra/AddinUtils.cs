using System;
using System.IO;
using DRCommon;

namespace QuameTra {
	internal static class AddinUtils {
		public static Microsoft.Office.Interop.Excel.Workbook GetActiveWorkbook() {
			return Globals.ThisAddIn.Application.ActiveWorkbook;
		}

		/// <summary>
		/// The active workbook's full path, null when none is open.
		/// </summary>
		public static string GetActiveFile() {
			return GetActiveWorkbook()?.FullName;
		}

		/// <summary>
		/// Appends the line "command|file" to the commands file; a failure is only logged.
		/// </summary>
		public static void WriteCommandToCommandsFile(string command, string file) {
			string commandsFile = Globals.ThisAddIn.AppContext.CommandsFile;
			try {
				Directory.CreateDirectory(Path.GetDirectoryName(commandsFile));
				File.AppendAllText(commandsFile, command + "|" + file + Environment.NewLine);
			}
			catch (Exception ex) {
				ex.LogExceptionError("WriteCommandToCommandsFile " + commandsFile);
			}
		}
	}
}
