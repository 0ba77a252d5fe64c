/*
 * Runs the whole app in the test process, started through TestApp and logged in to the stub
 * server, and talks to it over its named pipe with PipeTestClient. Most tests begin with
 * StartWithWatchedFolder, which writes an AutoSync spreadsheet and its ini, registers folder and
 * document on the stub, starts the app and waits until the watcher lists the file. Tests then
 * change files, send pipe messages or raise watcher events, and wait for FileSynced reports, stub
 * state or local database rows. Dispose closes the app and pipe client before stopping the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DRCommon;
using LormeVio.DB;
using StubServer;
using WELRAREX.FileWatchers;
using WELRAREX.Models;
using WELRAREX.PipeModels;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The app started as the user starts it, logged in to the stub server, with one watched
    /// AutoSync folder holding a.xlsx that the server already has.
    /// </summary>
    public class SyncJobsTests : AppTestBase
    {
        private TestAppContext _ctx;
        private PipeTestClient _client;
        private string _dir, _file, _folderId;

        public override void Dispose()
        {
            base.Dispose();
            // The variable is cleared so a later test does not pick up the windows file set by the
            // polling test.
            Environment.SetEnvironmentVariable("SHELL_WINDOWS_FILE", null);
        }

        private void StartApp(bool agentMode = false)
        {
            // The app starts with a login for the stub before the client connects, because the
            // client gives up if the pipe is not there within five seconds.
            Start(_ctx, agentMode, TestEnv.Login(_server));
            _client = Open(new PipeTestClient(_ctx.PipeName));
        }

        private void StartWithWatchedFolder()
        {
            // The context's pipe name is unique per instance, so apps of different tests never
            // share a pipe.
            _ctx = TestEnv.NewContext<TestAppContext>();
            _file = TestEnv.Spreadsheet(autoSync: true, "a.xlsx", "v1");
            _dir = Path.GetDirectoryName(_file);
            _folderId = SyncFileConfig.GetConfig(_dir).FolderID;
            _server.State.AddLocation(_folderId, _dir);
            // The stub receives the same bytes as the local file, so the app's first pass finds
            // nothing to upload.
            _server.State.AddDocument(_folderId, _dir, "a.xlsx", File.ReadAllBytes(_file));
            StartApp();
            // Startup runs in the background, so the provider may still be null here.
            TestEnv.WaitUntil(() => _ctx.FileWatcherProvider?.Files.Count == 1);
        }

        private FileReport Synced(string file)
        {
            // FileSynced reports come for every file the app handles, so reports for other paths
            // are skipped; Expect throws after its timeout if no report for this path arrives.
            while (true)
            {
                var report = _client.Expect(NotifyMessageType.FileSynced).Data.DeserializeJSON<FileReport>();
                if (report.FilePath == file) return report;
            }
        }

        private StubDocument Document(string name)
        {
            return _server.State.GetDocuments().SingleOrDefault(d => d.filename == name);
        }

        [Fact]
        public void Polling_turns_server_documents_into_watched_and_managed_files_and_picks_up_new_ones()
        {
            StartWithWatchedFolder();
            Assert.Equal(_file, _ctx.FileWatcherProvider.Files.Single().FilePath);
            Assert.Equal("a.xlsx", _ctx.FileWatcherProvider.ManagedFiles.Values.Single().filename);

            File.WriteAllText(Path.Combine(_dir, "b.xlsx"), "b");
            _server.State.AddDocument(_folderId, _dir, "b.xlsx", new byte[] { 1 });
            _client.Send(NotifyMessageType.RefreshTasks);
            // FilesConnectedToServer batches are read until one lists b.xlsx, since earlier polls
            // may report other files.
            while (!_client.Expect(NotifyMessageType.FilesConnectedToServer).Data.DeserializeJSON<List<FileReport>>().Any(r => r.FilePath == Path.Combine(_dir, "b.xlsx")))
            {
            }
            Assert.Equal(2, _ctx.FileWatcherProvider.ManagedFiles.Count);

            // An archived document leaves the managed and the watched files.
            lock (_server.State.Sync)
            {
                // The document is changed under the stub's Sync lock, and the new stamp lets the
                // next poll pick up the archiving.
                var b = _server.State.Documents.Single(d => d.filename == "b.xlsx");
                b.archived = true;
                b.stamp = _server.State.NewStamp();
            }
            _client.Send(NotifyMessageType.RefreshTasks);
            Assert.Contains("b.xlsx", _client.Expect(NotifyMessageType.FilesDisconnectedFromServer).Data);
            // The enum value FilesDisconnectedFromServer is expected to appear on the wire as
            // FileDisconnectedFromServer.
            Assert.Equal("FileDisconnectedFromServer", _client.LastWireType);
            TestEnv.WaitUntil(() => _ctx.FileWatcherProvider.Files.Count == 1);
            Assert.Equal(_file, _ctx.FileWatcherProvider.Files.Single().FilePath);
        }

        [Fact]
        public void Changed_and_new_spreadsheets_are_uploaded_and_unchanged_ones_are_not()
        {
            StartWithWatchedFolder();
            // The first pass over a.xlsx finds the bytes the stub already holds, so no second
            // version is made.
            Assert.Equal(SyncResult.AlreadySynced, Synced(_file).Result);
            Assert.Single(Document("a.xlsx").versions);

            File.WriteAllText(_file, "v2");
            Assert.Equal(SyncResult.Success, Synced(_file).Result);
            Assert.Equal(2, Document("a.xlsx").versions.Count);
            // The local database row for the path keeps the server's document id.
            Assert.Equal(Document("a.xlsx").id, _ctx.FilesDao.GetFileByPath(_file).DocumentId);

            var created = Path.Combine(_dir, "new.xlsx");
            File.WriteAllText(created, "n");
            Assert.Equal(SyncResult.Success, Synced(created).Result);
            Assert.Equal(_folderId, Document("new.xlsx").location);
            Assert.NotNull(_ctx.FilesDao.GetFileByPath(created));
        }

        [Fact]
        public void A_failed_sync_is_logged_to_the_server_and_retried_once_the_deleted_ini_is_restored()
        {
            StartWithWatchedFolder();
            Synced(_file);
            // With the ini deleted, the next upload is expected to fail; the half second pause
            // separates the deletion from the content change.
            var ini = Path.Combine(_dir, _ctx.DrIniFile);
            File.Delete(ini);
            System.Threading.Thread.Sleep(500);
            File.WriteAllText(_file, "v2");

            var failed = Synced(_file);
            Assert.Equal(SyncResult.Fail, failed.Result);
            // The failure must reach the server as an error_log entry for a.xlsx, and the ini must
            // reappear with the folder's old id, within the given waits.
            TestEnv.WaitUntil(() => _server.State.GetLogs().Any(l => l.file_name == "a.xlsx" && l.action == "error_log"), 25);
            TestEnv.WaitUntil(() => File.Exists(ini), 30);
            Assert.Equal(_folderId, SyncFileConfig.GetConfig(_dir).FolderID);

            // Once the ini is back, the retried upload succeeds and adds the second version.
            Assert.Equal(SyncResult.Success, Synced(_file).Result);
            Assert.Equal(2, Document("a.xlsx").versions.Count);
        }

        /// <summary>
        /// Mono's file system watcher reports a rename as a delete and a create, so the rename
        /// event Windows raises is raised on the app's own watcher here.
        /// </summary>
        private void RaiseRenamed(string oldPath, string newPath)
        {
            // Reads the watcher's private list and invokes the protected OnRenamed of its only
            // watcher, so the app's own rename handler runs; Single throws if the list holds more
            // or fewer.
            var watchers = (List<FileSystemWatcher>)typeof(FileSystemEventsListener)
                .GetField("_listFileSystemWatcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_ctx.FileWatcherProvider);
            typeof(FileSystemWatcher).GetMethod("OnRenamed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(watchers.Single(),
                new object[] { new RenamedEventArgs(WatcherChangeTypes.Renamed, _dir, Path.GetFileName(newPath), Path.GetFileName(oldPath)) });
        }

        [Fact]
        public void Renamed_files_and_folders_are_moved_on_the_server()
        {
            StartWithWatchedFolder();
            Synced(_file);
            var sub = Path.Combine(_dir, "sub");
            Directory.CreateDirectory(sub);
            // The sub folder gets an ini and an id of its own before it is renamed.
            var subId = SyncFileConfig.WriteIniFromSyncLocation(sub, true, null).FolderID;

            RaiseRenamed(_file, Path.Combine(_dir, "c.xlsx"));
            TestEnv.WaitUntil(() => Document("c.xlsx") != null);
            TestEnv.WaitUntil(() => _ctx.FilesDao.GetFileByPath(_file) == null);

            // A row under the sub folder is added by hand so the folder rename can be seen
            // removing rows under the old path.
            _ctx.FilesDao.AddOrUpdate(new DBFile { Path = Path.Combine(sub, "s.xlsx"), FolderId = subId });
            var moved = Path.Combine(_dir, "moved");
            Directory.Move(sub, moved);
            RaiseRenamed(sub, moved);
            // The folder rename must move the sub folder's server location to the new path and
            // rewrite the Directory in its ini.
            TestEnv.WaitUntil(() => _server.State.GetLocations().Any(l => l.uuid == subId && l.path == moved));
            Assert.Equal(moved, SyncFileConfig.GetConfig(moved).Directory);
            TestEnv.WaitUntil(() => _ctx.FilesDao.GetFileByPath(Path.Combine(sub, "s.xlsx")) == null);

            // A folder beside the watched one, whose name begins with its name, is not managed.
            var sibling = Directory.CreateDirectory(_dir + "-other").FullName;
            SyncFileConfig.WriteIniFromSyncLocation(sibling, true, null);
            Directory.Move(sibling, _dir + "-moved");
            // RenameFolder returns false and no location appears for the new path, showing a
            // shared name prefix is not taken for a subfolder of the watched folder.
            Assert.False(_ctx.FileWatcherProvider.RenameFolder(sibling, _dir + "-moved"));
            Assert.DoesNotContain(_server.State.GetLocations(), l => l.path == _dir + "-moved");
        }

        [Fact]
        public void An_explorer_window_on_a_managed_folder_makes_server_polling_fast()
        {
            var windows = Path.Combine(TestEnv.NewTempDir(), "windows.txt");
            Environment.SetEnvironmentVariable("SHELL_WINDOWS_FILE", windows);
            StartWithWatchedFolder();
            // The interval starts at 60000 ms; naming the watched folder in the windows file
            // lowers it to 3000 ms, and naming an unrelated folder restores 60000 ms.
            Assert.Equal(60000, _ctx.FileWatcherProvider.ServerPollingIntervalMilli);

            File.WriteAllText(windows, _dir + "\n");
            TestEnv.WaitUntil(() => _ctx.FileWatcherProvider.ServerPollingIntervalMilli == 3000, 10);
            File.WriteAllText(windows, TestEnv.NewTempDir() + "\n");
            TestEnv.WaitUntil(() => _ctx.FileWatcherProvider.ServerPollingIntervalMilli == 60000, 10);
        }

        [Fact]
        public void An_ended_watcher_stops_polling_and_stops_sending_locations()
        {
            var requests = new StringWriter();
            _server.Output = TextWriter.Synchronized(requests);
            // Dynamic polling is off so the 100 ms interval set below is kept.
            var watcher = new FileSystemEventsListenerApp { AppContext = TestEnv.LoggedInContext(_server), EnableDynamicPolling = false };
            bool ended = false;
            watcher.FileChangedPolling += (s, f) => ended = watcher.End(); // ended while a server poll runs
            Assert.True(watcher.Init() && watcher.Start());
            watcher.ServerPollingIntervalMilli = 100;
            _server.State.AddDocument("f1", TestEnv.NewTempDir(), "a.xlsx", new byte[] { 1 });
            // Polls are counted from the stub's request log as lines containing
            // sync_service_polling.
            Func<int> polls = () => requests.ToString().Split('\n').Count(l => l.Contains("sync_service_polling"));
            TestEnv.WaitUntil(() => ended);
            System.Threading.Thread.Sleep(300);
            // The count taken 300 ms after End must not grow during the following second.
            int count = polls();
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(count, polls());

            // A refused chunk of locations is given up once the watcher has ended.
            var refused = new FileSystemEventsListenerApp { AppContext = TestEnv.LoggedInContext(_server, "expired") };
            // The watcher is ended before sending, and the stub refuses the unknown session's
            // chunk.
            refused.End();
            var locations = SetSyncLocations.NewObject("m");
            locations.locations.Add(new SyncLocation { uuid = "u", path = TestEnv.NewTempDir() });
            // The private method runs on a task through reflection, so a send that keeps retrying
            // fails the five second wait instead of hanging the test.
            var send = System.Threading.Tasks.Task.Run(() => typeof(FileWatcherBase).GetMethod("UpdateServerWithLocations", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(refused, new object[] { locations }));
            Assert.True(send.Wait(5000));
            Assert.False((bool)send.Result);
        }

        [Fact]
        public void Agent_mode_registers_the_configured_folders_and_uploads_their_spreadsheets()
        {
            _ctx = TestEnv.NewContext<TestAppContext>();
            var root = TestEnv.NewTempDir();
            var sub = Directory.CreateDirectory(Path.Combine(root, "sub")).FullName;
            // a.xlsx lies in the root and b.xlsx in its subfolder, so the single entry with
            // subfolders included must register two locations.
            File.WriteAllText(Path.Combine(root, "a.xlsx"), "a");
            File.WriteAllText(Path.Combine(sub, "b.xlsx"), "b");
            // The second entry names a folder that does not exist, and only root and sub are
            // expected among the server locations.
            File.WriteAllText(_ctx.FolderSettings, "<ArrayOfFolderSettings><FolderSettings><FolderPath><![CDATA[" + root +
                "]]></FolderPath><FolderIncludeSub>true</FolderIncludeSub><AutoSync>true</AutoSync></FolderSettings>" +
                "<FolderSettings><FolderPath><![CDATA[" + root + "-missing]]></FolderPath><AutoSync>true</AutoSync></FolderSettings></ArrayOfFolderSettings>");
            StartApp(agentMode: true);

            TestEnv.WaitUntil(() => Document("a.xlsx") != null && Document("b.xlsx") != null);
            var locations = _server.State.GetLocations();
            Assert.Equal(new[] { root, sub }, locations.Select(l => l.path).OrderBy(p => p));
            Assert.Equal(SyncFileConfig.GetConfig(sub).FolderID, Document("b.xlsx").location);
            // Every registered location carries this context's machine key.
            Assert.All(locations, l => Assert.Equal(_ctx.MachineKey, l.machine));

            File.WriteAllText(Path.Combine(sub, "b.xlsx"), "b2");
            // A change in the subfolder must reach the server as a second version, within a longer
            // wait.
            TestEnv.WaitUntil(() => Document("b.xlsx").versions.Count == 2, 45);
        }

        [Fact]
        public void DirectorySetting_describes_a_folder_by_path_inode_and_device()
        {
            TestEnv.NewContext();
            var dir = TestEnv.NewTempDir();
            var ini = SyncFileConfig.WriteIniFromSyncLocation(dir, false, null);
            // Path, AutoSync and include pattern come from the FolderSettings, inode and drive
            // from the ini written above; the unset exclude comes back as an empty string and the
            // folder is its own first alias.
            var setting = DirectorySetting.Create(new FolderSettings { FolderPath = dir, AutoSync = true, IncludeRegEx = ".*" });
            Assert.Equal((dir, dir, true, ".*", ""), (setting.path, setting.aliases.First().path, setting.autoSync, setting.include, setting.exclude));
            Assert.Equal((ini.INode, ini.Drive), (setting.nodeId, setting.devId));
            Assert.True(setting.createTimestampUtcMs > 0);
        }
    }
}
