// Stand-in for Excel (not the real Excel): it loads the add-in as Excel and the VSTO runtime would
// (constructor, Initialize, InitializeDataBindings, FinishInitialization) on an in-memory Excel
// (stubs/Office), then reads one command per line:
//   open PATH       make the workbook of PATH the active one
//   rightclick      right-click a cell and print the Cell context menu
//   click CAPTION   click that menu button
//   sheet NAME      print the rows of that sheet of the active workbook
//   quit            shut the add-in down (also at the end of the input)
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Excel;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using QuameTra;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            var excel = new Excel.Application();
            var services = new ServiceContainer();
            services.AddService(typeof(Excel.Application), excel);

            IEntryPoint addIn = new ThisAddIn(new ApplicationFactory(), services);
            addIn.Initialize();
            addIn.InitializeDataBindings();
            addIn.FinishInitialization();
            Console.WriteLine("add-in started");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var parts = line.Trim().Split(new[] { ' ' }, 2);
                var arg = parts.Length > 1 ? parts[1].Trim() : "";
                try
                {
                    switch (parts[0])
                    {
                        case "open":
                            Console.WriteLine("active: " + excel.Open(Path.GetFullPath(arg)).FullName);
                            break;
                        case "rightclick":
                            excel.RightClick();
                            foreach (CommandBarButton button in excel.CommandBars["Cell"].Controls)
                            {
                                Console.WriteLine((button.Enabled ? "[enabled]  " : "[disabled] ") + button.Caption);
                            }
                            break;
                        case "click":
                            var target = excel.CommandBars["Cell"].Controls.Cast<CommandBarButton>().FirstOrDefault(b => b.Caption == arg);
                            if (target == null)
                            {
                                Console.WriteLine("no button " + arg);
                                break;
                            }
                            target.Execute();
                            Console.WriteLine(target.Enabled ? "clicked " + arg : arg + " is disabled");
                            break;
                        case "sheet":
                            PrintSheet(excel.ActiveWorkbook.Sheets[arg]);
                            break;
                        case "":
                            break;
                        default:
                            Console.WriteLine("commands: open PATH, rightclick, click CAPTION, sheet NAME, quit");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }

            addIn.OnShutdown();
            Console.WriteLine("add-in shut down");
            return 0;
        }

        /// <summary>
        /// Rows from the first down to the first one without a first cell, as wide as the first row.
        /// </summary>
        private static void PrintSheet(Excel.Worksheet sheet)
        {
            int width = 0;
            while (sheet.Cells[1, width + 1].Value2 != null)
            {
                width++;
            }
            for (int row = 1; sheet.Cells[row, 1].Value2 != null; row++)
            {
                Console.WriteLine(string.Join(" | ", Enumerable.Range(1, width).Select(col => sheet.Cells[row, col].Value2)));
            }
        }
    }
}
