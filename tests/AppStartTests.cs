/*
 * Exercises the app's pipe server from the client side. Each test builds a fresh context, starts
 * the app with the base class's Start and connects PipeTestClient instances. It then checks the
 * replies, the messages broadcast to other clients and the app's stored state. _server holds the
 * documents and logs the app works with. TestEnv.Login builds a login for it whose session id is
 * "s1". Ask sends a request and waits for the named reply type, while Send and Expect split that
 * into a one-way message and a wait.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using DRCommon;
using LormeVio.DB;
using LormeVio.Models;
using StubServer;
using WELRAREX.Models;
using WELRAREX.PipeModels;
using Xunit;

namespace BackEnd.Tests
{
    public class AppStartTests : AppTestBase
    {
        /// <summary>
        /// Passing serverUrl points the app at another address, as the domain-health test does with
        /// a free port.
        /// </summary>
        private string LoginJson(string serverUrl = null)
        {
            var login = TestEnv.Login(_server);
            login.ServerUrl = serverUrl ?? login.ServerUrl;
            return login.SerializeJSON();
        }

        [Fact]
        public void Start_serves_20_pipe_clients_and_restores_the_stored_login()
        {
            var ctx = TestEnv.NewContext<TestAppContext>();
            Start(ctx);
            // Twenty clients connect. The last one receiving INITIALIZING within 15 s shows the
            // server accepted every one of them.
            var clients = Enumerable.Range(0, 20).Select(i => Open(new PipeTestClient(ctx.PipeName))).ToList();
            clients[19].Expect(NotifyMessageType.INITIALIZING, 15000);

            Assert.True(clients[0].Ask(NotifyMessageType.GET_LOGIN, NotifyMessageType.RET_GET_LOGIN, LoginJson()).Success);
            // A second context started after the login must come up with the stored server URL and
            // session id, without logging in again.
            var again = new TestAppContext();
            Start(again);
            Assert.Equal((_server.Url, "s1"), (again.ConfigSettings.ServerUrl, again.ConfigSettings.SessionId));
        }

        [Fact]
        public void Pipe_login_stores_settings_encrypted_and_logout_tells_every_client()
        {
            var ctx = TestEnv.NewContext<TestAppContext>();
            Start(ctx);
            var client = Open(new PipeTestClient(ctx.PipeName));
            var other = Open(new PipeTestClient(ctx.PipeName));

            Assert.True(client.Ask(NotifyMessageType.GET_LOGIN, NotifyMessageType.RET_GET_LOGIN, LoginJson()).Success);
            var stored = Path.Combine(ctx.WorkingDir, ctx.ConfigFileName);
            // The raw file must not hold the session id as plain text, yet ReadConfigFile returns
            // it, so the settings are stored encrypted and can be read back.
            Assert.DoesNotContain("s1", File.ReadAllText(stored));
            Assert.Equal("s1", ctx.ReadConfigFile().SessionId);

            // A login carrying only a session id must fail and give an error message.
            var bad = client.Ask(NotifyMessageType.GET_LOGIN, NotifyMessageType.RET_GET_LOGIN, "{\"sessionId\":\"s1\"}");
            Assert.False(bad.Success);
            Assert.False(string.IsNullOrEmpty(bad.ErrorMessage));
            Assert.Equal("I am ok", client.Ask(NotifyMessageType.TEST_CONNECT, NotifyMessageType.TEST_CONNECT).Data);
            // The same request written in two parts must still be answered, so the server joins
            // partial messages.
            client.SendInTwoParts(NotifyMessageType.TEST_CONNECT);
            Assert.Equal("I am ok", client.Expect(NotifyMessageType.TEST_CONNECT).Data);

            Assert.True(client.Ask(NotifyMessageType.GET_LOGOUT, NotifyMessageType.RET_GET_LOGOUT).Success);
            // The second client also receives the logout, named "LogOut" on the wire. The settings
            // are then cleared in memory and on disk.
            other.Expect(NotifyMessageType.GET_LOGOUT);
            Assert.Equal("LogOut", other.LastWireType);
            Assert.Null(ctx.ConfigSettings);
            Assert.False(File.Exists(stored));

            // Logging to the server works again after a new login.
            Assert.True(client.Ask(NotifyMessageType.GET_LOGIN, NotifyMessageType.RET_GET_LOGIN, LoginJson()).Success);
            // A log flushed after the fresh login must reach the server.
            ctx.LogsManager.Add(new ServerLog { action = ServerLogs.ERROR_LOG, text = "after login" });
            Assert.True(ctx.LogsManager.Flush());
            Assert.Contains(_server.State.GetLogs(), l => l.text == "after login");
        }

        [Fact]
        public void Pipe_queries_answer_user_data_managed_files_and_last_dates()
        {
            var ctx = TestEnv.NewContext<TestAppContext>();
            _server.State.AddDocument("loc-1", TestEnv.NewTempDir(), "a.xlsx", new byte[] { 1 });
            Start(ctx);
            var client = Open(new PipeTestClient(ctx.PipeName));
            var polling = "/api/documents/sync_service_polling/v2";
            // Before any login, the reply is "Last Attempt None" followed by the path that was
            // asked for.
            Assert.Equal("Last Attempt None " + polling, client.Ask(NotifyMessageType.GET_LAST_DATE_MAIN, NotifyMessageType.RET_LAST_DATE_MAIN, polling).Data);

            client.Ask(NotifyMessageType.GET_LOGIN, NotifyMessageType.RET_GET_LOGIN, LoginJson());
            Assert.Equal("enterprise", client.Ask(NotifyMessageType.GET_USER_DATA, NotifyMessageType.RET_USER_DATA).Data.DeserializeJSON<ConfigSettings>().AccountType);
            // The managed list is asked for only after the app reports its files connected to the
            // server.
            client.Expect(NotifyMessageType.FilesConnectedToServer);
            var managed = client.Ask(NotifyMessageType.GET_FILES_MANAGED, NotifyMessageType.RET_FILES_MANAGED).Data.DeserializeJSON<List<SyncLocation>>();
            Assert.Equal(new[] { ("a.xlsx", "loc-1") }, managed.Select(m => (m.filename, m.location)));

            var last = client.Ask(NotifyMessageType.GET_LAST_DATE_MD5, NotifyMessageType.RET_LAST_DATE_MD5, polling).Data;
            // The MD5 reply holds "Last Attempt", today's UTC date as yyyy-MM-dd, and then a space
            // and the path.
            Assert.StartsWith("Last Attempt " + DateTime.UtcNow.ToString("yyyy-MM-dd"), last);
            Assert.EndsWith(" " + polling, last);
        }

        [Fact]
        public void Pipe_folder_checks_report_online_folders_and_the_ones_that_fail()
        {
            var ctx = TestEnv.NewContext<TestAppContext>();
            var here = TestEnv.NewTempDir();
            // "gone" is never created, so its folder must be reported offline while the temp dir
            // is online.
            var gone = Path.Combine(TestEnv.NewTempDir(), "gone");
            _server.State.AddDocument("loc-1", here, "a.xlsx", new byte[] { 1 });
            _server.State.AddDocument("loc-2", gone, "b.xlsx", new byte[] { 2 });
            Start(ctx, login: TestEnv.Login(_server));
            var client = Open(new PipeTestClient(ctx.PipeName));

            var folders = client.Ask(NotifyMessageType.TEST_FOLDERS, NotifyMessageType.RET_TEST_FOLDERS).Data.DeserializeJSON<List<FolderSettings>>();
            // Ordering by "is here" puts false first, so the missing folder sorts before the
            // existing one whatever the reply order.
            Assert.Equal(new[] { (gone, false), (here, true) }, folders.Select(f => (f.FolderPath, f.IsOnline)).OrderBy(f => f.Item1 == here));

            // Only the missing folder fails the recursive check, and its reported path begins with
            // that folder.
            var failing = client.Ask(NotifyMessageType.TEST_FOLDERS_RECURS, NotifyMessageType.RET_TEST_FOLDERS_RECURS).Data.DeserializeJSON<List<string>>();
            Assert.Single(failing);
            Assert.StartsWith(gone, failing[0]);
        }

        [Fact]
        public void Pipe_server_checks_test_credentials_and_domain_health()
        {
            var ctx = TestEnv.NewContext<TestAppContext>();
            File.WriteAllText(ctx.FolderSettings, "<ArrayOfFolderSettings />");
            Start(ctx, agentMode: true, login: TestEnv.Login(_server));
            var client = Open(new PipeTestClient(ctx.PipeName));

            Assert.True(client.Ask(NotifyMessageType.TEST_CREDENTIALS, NotifyMessageType.RET_TEST_CREDENTIALS).Success);
            var health = client.Ask(NotifyMessageType.TEST_DOMAIN_HEALTH, NotifyMessageType.RET_DOMAIN_HEALTH_TEST);
            // A healthy domain reports success, with the server URL in ErrorMessage.
            Assert.Equal((true, _server.Url), (health.Success, health.ErrorMessage));

            // Logging in again with a free port makes the next health check fail, and its message
            // starts with "code=0".
            client.Ask(NotifyMessageType.GET_LOGIN, NotifyMessageType.RET_GET_LOGIN, LoginJson("http://127.0.0.1:" + StubSyncServer.FreePort()));
            var down = client.Ask(NotifyMessageType.TEST_DOMAIN_HEALTH, NotifyMessageType.RET_DOMAIN_HEALTH_TEST);
            Assert.False(down.Success);
            Assert.StartsWith("code=0", down.ErrorMessage);
        }

        [Fact]
        public void Pipe_file_added_or_removed_drops_the_db_rows_and_tells_every_client()
        {
            var ctx = TestEnv.NewContext<TestAppContext>();
            Start(ctx);
            var client = Open(new PipeTestClient(ctx.PipeName));
            var other = Open(new PipeTestClient(ctx.PipeName));
            foreach (var path in new[] { "/d/a.xlsx", "/d/b.xlsx" })
            {
                ctx.FilesDao.AddOrUpdate(new DBFile { Path = path, FolderId = "f", DocumentId = 1 });
            }

            // FILE_ADDED comes back to every client, the sender included, as a FileState list, and
            // the file's database row is dropped.
            client.Send(NotifyMessageType.FILE_ADDED, new[] { new FileConnectDisconnect { file = "/d/a.xlsx", guid = "f" } }.SerializeJSON());
            var added = other.Expect(NotifyMessageType.NOTIFY_FILE_ADDED).Data.DeserializeJSON<List<FileState>>().Single();
            Assert.Equal(("/d/a.xlsx", "f"), (added.FilePath, added.FolderId));
            client.Expect(NotifyMessageType.NOTIFY_FILE_ADDED);
            Assert.Null(ctx.FilesDao.GetFileByPath("/d/a.xlsx"));

            client.Send(NotifyMessageType.FILE_REMOVED, new[] { new FileConnectDisconnect { file = "/d/b.xlsx", guid = "f" } }.SerializeJSON());
            other.Expect(NotifyMessageType.NOTIFY_FILE_REMOVED);
            Assert.Null(ctx.FilesDao.GetFileByPath("/d/b.xlsx"));
        }

        [Fact]
        public void Pipe_app_closing_logs_out()
        {
            var ctx = TestEnv.NewContext<TestAppContext>();
            Start(ctx, login: TestEnv.Login(_server));
            // The settings are written to disk first, so the logout on closing has a stored file
            // to clear.
            ctx.CommitConfigFile(ctx.ConfigSettings);
            var client = Open(new PipeTestClient(ctx.PipeName));

            // APP_CLOSING sends a logout back to the client and clears the settings both in memory
            // and in the stored file.
            client.Send(NotifyMessageType.APP_CLOSING);
            client.Expect(NotifyMessageType.GET_LOGOUT);
            Assert.Null(ctx.ConfigSettings);
            Assert.Null(ctx.ReadConfigFile());
        }
    }
}
