/*
 * Static slots through which other add-in code reaches ThisAddIn and the factory.
 */
namespace QuameTra {
	internal sealed partial class Globals {
		private Globals() {
		}

		internal static Microsoft.Office.Tools.Excel.ApplicationFactory Factory { get; set; }

		internal static ThisAddIn ThisAddIn { get; set; }
	}
}
