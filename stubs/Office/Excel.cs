// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), not the real Excel: workbooks
// and cells live in memory only. Open reads nothing from the file and Save writes nothing to it;
// a workbook is saved when opened and after Save, and unsaved after any cell change or new sheet.
// Open and RightClick are the host's (the user's) actions and raise the events Excel would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_SheetBeforeRightClickEventHandler(object Sh, Range Target, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);

    public class Application
    {
        private readonly List<Workbook> _workbooks = new List<Workbook>();

        public event AppEvents_SheetBeforeRightClickEventHandler SheetBeforeRightClick;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;

        public CommandBars CommandBars { get; } = new CommandBars();

        public Workbook ActiveWorkbook { get; private set; }

        /// <summary>
        /// Makes the workbook of that path the active one, a new one (one empty sheet) the
        /// first time.
        /// </summary>
        public Workbook Open(string fullName)
        {
            var workbook = _workbooks.FirstOrDefault(w => w.FullName == fullName);
            if (workbook == null)
            {
                workbook = new Workbook(this, fullName);
                _workbooks.Add(workbook);
            }
            ActiveWorkbook = workbook;
            WorkbookActivate?.Invoke(workbook);
            return workbook;
        }

        /// <summary>
        /// A right click on the first cell of the active workbook's first sheet.
        /// </summary>
        public void RightClick()
        {
            if (ActiveWorkbook == null)
            {
                throw new InvalidOperationException("No workbook is open");
            }
            var sheet = ActiveWorkbook.Sheets[1];
            bool cancel = false;
            SheetBeforeRightClick?.Invoke(sheet, sheet.Cells[1, 1], ref cancel);
        }

        internal bool BeforeSave(Workbook workbook)
        {
            bool cancel = false;
            WorkbookBeforeSave?.Invoke(workbook, false, ref cancel);
            return !cancel;
        }
    }

    public class Workbook
    {
        private readonly Application _application;

        internal Workbook(Application application, string fullName)
        {
            _application = application;
            FullName = fullName;
            Sheets = new Sheets(this);
            Sheets.Add();
            Saved = true;
        }

        public string FullName { get; }
        public Sheets Sheets { get; }
        public bool Saved { get; internal set; }

        public void Save()
        {
            if (_application.BeforeSave(this))
            {
                Saved = true;
            }
        }
    }

    public class Sheets
    {
        private readonly Workbook _workbook;
        private readonly List<Worksheet> _sheets = new List<Worksheet>();
        private int _added;

        internal Sheets(Workbook workbook)
        {
            _workbook = workbook;
        }

        public int Count => _sheets.Count;

        /// <summary>
        /// By position from 1 or by name; anything else throws, as Excel does.
        /// </summary>
        public Worksheet this[object index]
        {
            get
            {
                if (index is int i && i >= 1 && i <= _sheets.Count)
                {
                    return _sheets[i - 1];
                }
                var sheet = _sheets.FirstOrDefault(s => string.Equals(s.Name, index as string, StringComparison.OrdinalIgnoreCase));
                if (sheet == null)
                {
                    throw new COMException("Invalid index.");
                }
                return sheet;
            }
        }

        /// <summary>
        /// A new sheet right after After, or first without it. Before, Count and Type are ignored.
        /// </summary>
        public Worksheet Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            var sheet = new Worksheet(_workbook, "Sheet" + ++_added);
            _sheets.Insert(After is Worksheet after ? _sheets.IndexOf(after) + 1 : 0, sheet);
            _workbook.Saved = false;
            return sheet;
        }
    }

    public class Worksheet
    {
        private readonly Workbook _workbook;
        private readonly Dictionary<(int, int), object> _cells = new Dictionary<(int, int), object>();

        internal Worksheet(Workbook workbook, string name)
        {
            _workbook = workbook;
            Name = name;
        }

        public string Name { get; set; }

        public Range Cells => new Range(this, 1, 1);

        internal object GetValue(int row, int column)
        {
            return _cells.TryGetValue((row, column), out var value) ? value : null;
        }

        internal void SetValue(int row, int column, object value)
        {
            if (value == null)
            {
                _cells.Remove((row, column));
            }
            else
            {
                _cells[(row, column)] = value;
            }
            _workbook.Saved = false;
        }
    }

    /// <summary>
    /// A cell, or the cells from it on: [row, column] counts from it, starting at 1.
    /// </summary>
    public class Range
    {
        private readonly Worksheet _sheet;
        private readonly int _row;
        private readonly int _column;

        internal Range(Worksheet sheet, int row, int column)
        {
            _sheet = sheet;
            _row = row;
            _column = column;
        }

        public Range this[int RowIndex, int ColumnIndex] => new Range(_sheet, _row + RowIndex - 1, _column + ColumnIndex - 1);

        public object Value2
        {
            get { return _sheet.GetValue(_row, _column); }
            set { _sheet.SetValue(_row, _column, value); }
        }
    }
}
