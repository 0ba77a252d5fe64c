/*
 * Drives the Excel add-in end to end against FakeApp, an in-process pipe server that answers the
 * add-in's requests and records each one. Every test calls Start, which opens the pipe before the
 * add-in starts. The tests then check the add-in's effects through the Cell context menu, the
 * commands file and the workbook. MenuIs is polled through Until because the menu changes only
 * after replies travel over the pipe. Modal dialogs are handled by a timer that WhenDialogShows
 * arms before the click that opens them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DRCommon;
using DRCommon.Pipes;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Excel;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using QuameTra;
using WELRAREX.Models;
using WELRAREX.PipeModels;
using Xunit;
using ZaldeNia;
using Excel = Microsoft.Office.Interop.Excel;

namespace BackEnd.Tests
{
    /// <summary>
    /// The Excel add-in started as stubs/ExcelHost starts it, against the app's pipe served here.
    /// The workbook lies in a managed folder: its ini file names folder "f-1".
    /// </summary>
    public class AddinTests : IDisposable
    {
        private readonly ApplicationContext _ctx = TestEnv.NewContext();
        private readonly string _book;
        private readonly Excel.Application _excel = new Excel.Application();
        private FakeApp _app;
        private IEntryPoint _addIn;

        public AddinTests()
        {
            var folder = TestEnv.NewTempDir();
            // This ini file beside the workbook puts book.xlsx's folder in managed folder "f-1".
            // FakeApp lists "f-1" with "book.xlsx", so other.xlsx in this folder, or book.xlsx in
            // a folder without the ini file, stays disabled.
            File.WriteAllText(Path.Combine(folder, _ctx.DrIniFile), Utils.SerializeJSON(new SyncFileConfig { FolderID = "f-1" }));
            _book = Path.Combine(folder, "book.xlsx");
        }

        public void Dispose()
        {
            // The startup test shuts the add-in down itself and nulls the field, so OnShutdown is
            // not called twice. The null checks also cover a test that fails before Start assigns
            // these fields.
            _addIn?.OnShutdown();
            _app?.Close();
        }

        [Fact]
        public void Startup_gets_the_managed_files_and_user_data_and_forgets_them_on_logout_or_a_closed_pipe()
        {
            Start();
            Assert.Contains(NotifyMessageType.GET_FILES_MANAGED, _app.Received);
            Assert.Contains(NotifyMessageType.GET_USER_DATA, _app.Received);
            // First a name FakeApp does not list in the managed folder, then the listed name in a
            // folder without the ini file: both must give a disabled menu.
            Assert.True(MenuIs(false, Path.Combine(Path.GetDirectoryName(_book), "other.xlsx")));
            Assert.True(MenuIs(false, Path.Combine(TestEnv.NewTempDir(), "book.xlsx")));

            // Closing the server end must disable the menu. A new FakeApp on the same pipe name
            // must then be found again before the menu is enabled once more.
            _app.Close();
            Assert.True(Until(() => MenuIs(false, _book)));
            _app = new FakeApp(_ctx.PipeName);
            Assert.True(Until(() => MenuIs(true, _book)), "connects again");

            // LoggedOut is set before the logout message, so any query the add-in sends afterwards
            // gets an empty file list and a null account type.
            _app.LoggedOut = true;
            _app.Send(NotifyMessageType.GET_LOGOUT, "");
            Assert.True(Until(() => MenuIs(false, _book)));

            // Shutting down must disconnect the add-in's pipe client, which raises PipeClosed on
            // the server end and sets Closed.
            _addIn.OnShutdown();
            _addIn = null;
            Assert.True(_app.Closed.Wait(5000), "the pipe client stops");
        }

        [Fact]
        public void Menu_buttons_append_their_commands_and_name_version_waits_for_a_saved_workbook()
        {
            Start();
            // Start leaves _book as the open workbook, so each click appends one "command|path"
            // line in click order, e.g. "history|" followed by the book's full path.
            foreach (var caption in new[] { "Version History", "Time Dimension", "Name Version", "Insights" })
            {
                Click(caption);
            }
            var lines = new[] { "history", "fileInfo", "nameVersion", "insights" }.Select(c => c + "|" + _book);
            Assert.Equal(lines, File.ReadAllLines(_ctx.CommandsFile));

            // Editing a cell leaves the workbook unsaved. Name Version then shows a modal message
            // instead of writing a command, so the handler is armed before the click to read the
            // dialog's title and close it.
            _excel.ActiveWorkbook.Sheets[1].Cells[1, 1].Value2 = "changed";
            string message = null;
            WhenDialogShows(form =>
            {
                message = (string)Get(form, "Text");
                Call(form, "Close");
            });
            Click("Name Version");
            Assert.Equal("TalveZo", message);
            Assert.Equal(lines, File.ReadAllLines(_ctx.CommandsFile));
        }

        [Fact]
        public void Menu_is_disabled_for_an_account_that_is_not_premium()
        {
            Start();
            // Sent without a request, as a fresh user-data reply. Account type "basic" must turn
            // the menu off, where "enterprise" from Start left it on.
            _app.Send(NotifyMessageType.RET_USER_DATA, Utils.SerializeJSON(new ConfigSettings { AccountType = "basic" }));
            Assert.True(Until(() => MenuIs(false, _book)));
        }

        [Fact]
        public void Sign_adds_a_row_to_the_audit_log_sheet_and_saves_the_workbook()
        {
            Start();
            var workbook = _excel.ActiveWorkbook;
            // The third call cancels its dialog, so only two data rows should follow the header.
            Sign("Ann Lee", "checked", "/signs/ann.png", true);
            Sign("Bob Ray", "approved", "/signs/bob.png", true);
            Sign("Eve", "never", "/signs/eve.png", false);

            var sheet = workbook.Sheets["DR_AuditLog"];
            // Reads columns 1 to 4 of a row as Value2 objects. Empty cells come back null, so new
            // object[4] below means an empty row.
            Func<int, object[]> row = r => Enumerable.Range(1, 4).Select(c => sheet.Cells[r, c].Value2).ToArray();
            Assert.Equal(new object[] { "ID", "Signee Name", "Description", "Image Path" }, row(1));
            // Skip(1) drops the ID column, which holds a generated GUID that is checked on row 3.
            Assert.Equal(new object[] { "Ann Lee", "checked", "/signs/ann.png" }, row(2).Skip(1));
            Assert.Equal(new object[] { "Bob Ray", "approved", "/signs/bob.png" }, row(3).Skip(1));
            Assert.True(Guid.TryParse((string)row(3)[0], out _));
            Assert.Equal(new object[4], row(4));
            Assert.True(workbook.Saved);
        }

        /// <summary>
        /// Serves the app's pipe, starts the add-in as the host does and waits for the menu on the
        /// managed workbook to be enabled.
        /// </summary>
        private void Start()
        {
            _app = new FakeApp(_ctx.PipeName);
            var services = new ServiceContainer();
            // The add-in gets Excel from this container, so it works on the same _excel the tests
            // inspect.
            services.AddService(typeof(Excel.Application), _excel);
            _addIn = new ThisAddIn(new ApplicationFactory(), services);
            _addIn.Initialize();
            _addIn.InitializeDataBindings();
            _addIn.FinishInitialization();
            Assert.True(Until(() => MenuIs(true, _book)));
        }

        private bool MenuIs(bool enabled, string file)
        {
            // Opening the file makes it the active workbook, which Click and the command lines
            // rely on. The right-click then shows the Cell menu whose buttons are checked.
            _excel.Open(file);
            _excel.RightClick();
            var buttons = Buttons().ToList();
            // Five buttons are expected: the four command captions plus Sign. Any other count
            // gives false, so Until keeps polling.
            return buttons.Count == 5 && buttons.All(b => b.Enabled == enabled);
        }

        private IEnumerable<CommandBarButton> Buttons()
        {
            return _excel.CommandBars["Cell"].Controls.Cast<CommandBarButton>();
        }

        private void Click(string caption)
        {
            Buttons().Single(b => b.Caption == caption).Execute();
        }

        private void Sign(string signee, string description, string path, bool ok)
        {
            WhenDialogShows(form =>
            {
                var controls = Get(form, "Controls");
                var fields = new[] { ("textBoxSigneeName", signee), ("textBoxDescription", description), ("textBoxSignFilePath", path) };
                foreach (var (name, text) in fields)
                {
                    // Find with true also searches nested controls and returns an array. Its first
                    // element is the named text box.
                    Set(((Array)Call(controls, "Find", name, true)).GetValue(0), "Text", text);
                }
                Call(Get(form, ok ? "AcceptButton" : "CancelButton"), "PerformClick");
            });
            // The handler must be armed first, because Click does not return while the modal
            // dialog is open.
            Click("Sign");
        }

        // This project does not reference WinForms: its dialogs are reached by reflection.
        private static readonly Assembly WinForms = Assembly.Load("System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

        private static object Get(object o, string property) => o.GetType().GetProperty(property).GetValue(o);

        private static void Set(object o, string property, object value) => o.GetType().GetProperty(property).SetValue(o, value);

        /// <summary>
        /// The overload is picked from the arguments' runtime types, so no argument may be null.
        /// For example, ("textBoxSigneeName", true) selects Find(string, bool).
        /// </summary>
        private static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, args.Select(a => a.GetType()).ToArray()).Invoke(o, args);

        /// <summary>
        /// Acts on the next modal dialog (a Form) of this thread: a WinForms timer ticks inside
        /// the dialog's own message loop.
        /// </summary>
        private static void WhenDialogShows(Action<object> act)
        {
            var timer = Activator.CreateInstance(WinForms.GetType("System.Windows.Forms.Timer"));
            Set(timer, "Interval", 100);
            EventHandler tick = (s, e) =>
            {
                var forms = (IEnumerable)WinForms.GetType("System.Windows.Forms.Application").GetProperty("OpenForms").GetValue(null);
                // Only a form that is both visible and modal counts, so ticks before the dialog
                // appears do nothing.
                var form = forms.Cast<object>().FirstOrDefault(f => (bool)Get(f, "Visible") && (bool)Get(f, "Modal"));
                if (form != null)
                {
                    // The timer is disposed before acting, so act runs only once even if it is
                    // slow or opens another dialog.
                    Call(timer, "Dispose");
                    act(form);
                }
            };
            timer.GetType().GetEvent("Tick").AddEventHandler(timer, tick);
            Call(timer, "Start");
        }

        private static bool Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 100 ms for about 15 s. A condition that first holds on its third
                // check returns true after about 200 ms. Past the limit, false is returned without
                // a final check.
                if (watch.ElapsedMilliseconds > 15000)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// The sync app's end of the pipe: answers the managed files (book.xlsx of folder "f-1")
        /// and the user data (a premium account); after a logout, nothing managed and no account.
        /// </summary>
        private class FakeApp
        {
            private readonly ServerPipe _pipe;

            /// <summary>
            /// These fields are concurrent and volatile because the pipe's handlers and the test
            /// thread both touch them.
            /// </summary>
            public readonly ConcurrentQueue<NotifyMessageType> Received = new ConcurrentQueue<NotifyMessageType>();
            public readonly ManualResetEventSlim Closed = new ManualResetEventSlim();
            public volatile bool LoggedOut;

            public FakeApp(string pipeName)
            {
                _pipe = new ServerPipe(pipeName, 1, k => k.StartStringReaderAsync());
                _pipe.DataReceived += (s, e) => OnMessage(Utils.DeserializeJSON<NotifyMessage>(e.String));
                _pipe.PipeClosed += (s, e) => Closed.Set();
            }

            private void OnMessage(NotifyMessage nm)
            {
                Received.Enqueue(nm.MessageType);
                if (nm.MessageType == NotifyMessageType.GET_FILES_MANAGED)
                {
                    // The single entry matches the ini file the test writes. After logout the list
                    // is empty, so nothing is managed.
                    var files = LoggedOut ? new List<SyncLocation>() : new List<SyncLocation> { new SyncLocation { location = "f-1", filename = "book.xlsx" } };
                    Send(NotifyMessageType.RET_FILES_MANAGED, Utils.SerializeJSON(files));
                }
                else if (nm.MessageType == NotifyMessageType.GET_USER_DATA)
                {
                    Send(NotifyMessageType.RET_USER_DATA, Utils.SerializeJSON(new ConfigSettings { AccountType = LoggedOut ? null : "enterprise" }));
                }
            }

            public void Send(NotifyMessageType type, string data)
            {
                // Each message gets a new GUID as its id and is sent with its type and data as
                // JSON.
                _pipe.WriteString(Utils.SerializeJSON(NotifyMessage.Create(Guid.NewGuid().ToString(), type, data)));
            }

            public void Close()
            {
                _pipe.Close();
            }
        }
    }
}
