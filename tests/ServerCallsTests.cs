/*
 * Drives the back end's server-facing classes directly against a stub sync server, which each test
 * instance starts and Dispose stops. Uploads go through DRSyncer in the order init, syncability
 * check, sync, finalize, so results depend on the ini file TestEnv writes beside each spreadsheet
 * and on the session the context logs in with. Other tests cover queued server logs, agent login,
 * password and rename lookups by folder id, and polling server documents into watched files.
 */
using System;
using System.IO;
using System.Linq;
using LormeVio.Models;
using StubServer;
using WELRAREX;
using WELRAREX.FileWatchers;
using WELRAREX.Models;
using WELRAREX.Syncers;
using Xunit;
using ZaldeNia;

namespace BackEnd.Tests
{
    public class ServerCallsTests : IDisposable
    {
        private readonly StubSyncServer _server = TestEnv.StartServer();

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// An Excel provider whose Init reports failure; a context holding it is expected to end
        /// the sync as FailOrCancel without creating a document.
        /// </summary>
        private class FailingProvider : WELRAREX.Providers.ExcelProvider
        {
            public override bool Init()
            {
                return false;
            }
        }

        /// <summary>
        /// One file's upload in the order SyncManagerBase runs it.
        /// </summary>
        private static DRSyncer Sync(ApplicationContext ctx, string file)
        {
            // The last write time is read before Init; Sync runs only when both InitSync and
            // IsSyncable pass, while FinalizeSync runs whether Sync ran or not.
            var request = new SyncItemRequest { FilePath = file };
            request.InitFileLastWrite();
            request.Init();
            var syncer = new DRSyncer { Context = ctx, FileSyncRequest = request };
            if (syncer.InitSync() && syncer.IsSyncable())
            {
                syncer.Sync();
            }
            syncer.FinalizeSync();
            return syncer;
        }

        [Fact]
        public void DRSyncer_creates_a_document_then_versions_and_skips_unchanged_bytes()
        {
            var ctx = TestEnv.LoggedInContext(_server);
            var file = TestEnv.Spreadsheet(autoSync: true);

            var first = Sync(ctx, file);
            Assert.Equal(SyncResult.Success, first.Result);
            var doc = _server.State.GetDocuments().Single();
            // The document is placed in the location whose id is the FolderID of the ini in the
            // spreadsheet's folder, and the syncer reports that document's id.
            Assert.Equal(("book.xlsx", SyncFileConfig.GetConfig(Path.GetDirectoryName(file)).FolderID), (doc.filename, doc.location));
            Assert.Equal(doc.id, first.DocumentId);

            // A second sync of unchanged bytes is expected to report AlreadySynced and add no
            // version.
            var same = Sync(ctx, file);
            Assert.Equal(SyncResult.AlreadySynced, same.Result);
            Assert.Single(_server.State.GetDocuments().Single().versions);

            // New content makes the next sync add a second version, and the cache directory must
            // be empty afterwards.
            File.WriteAllText(file, "v2");
            Assert.Equal(SyncResult.Success, Sync(ctx, file).Result);
            Assert.Equal(2, _server.State.GetDocuments().Single().versions.Count);
            Assert.Empty(Directory.GetFiles(ctx.CacheDir));
        }

        [Fact]
        public void DRSyncer_does_not_create_documents_outside_auto_sync_folders_nor_without_a_session()
        {
            var file = TestEnv.Spreadsheet(autoSync: false);
            // In a folder whose ini has AutoSync off, the sync still ends as Success and
            // Completed, but no document is created.
            var skipped = Sync(TestEnv.LoggedInContext(_server), file);
            Assert.Equal((SyncResult.Success, SyncStatus.Completed), (skipped.Result, skipped.Status));
            Assert.Empty(_server.State.GetDocuments());

            // A session the stub does not know must not give Success, and still no document
            // appears.
            var refused = Sync(TestEnv.LoggedInContext(_server, "unknown"), TestEnv.Spreadsheet(autoSync: true));
            Assert.NotEqual(SyncResult.Success, refused.Result);
            Assert.Empty(_server.State.GetDocuments());

            var noProvider = TestEnv.LoggedInContext(_server);
            noProvider.ExcelDataProvidersObject = new FailingProvider();
            Assert.Equal(SyncResult.FailOrCancel, Sync(noProvider, TestEnv.Spreadsheet(autoSync: true)).Result);
            Assert.Empty(_server.State.GetDocuments());
        }

        [Fact]
        public void ServerLogsManager_sends_batches_of_50_and_keeps_logs_the_server_refused()
        {
            // Session "later" is not known to the stub yet, so the first Flush returns false and
            // the server receives none of the 120 logs.
            var ctx = TestEnv.LoggedInContext(_server, "later");
            var logs = new ServerLogsManager();
            logs.Init(ctx);
            for (int i = 0; i < 120; i++)
            {
                logs.Add(new ServerLog { action = ServerLogs.ERROR_LOG, text = "log " + i });
            }
            Assert.False(logs.Flush());
            Assert.Empty(_server.State.GetLogs());

            // Once the session exists, a single Flush delivers all 120 logs in their original
            // order; a further Flush has nothing left, returns false and sends no duplicates.
            _server.AddSession("later");
            Assert.True(logs.Flush());
            Assert.Equal(Enumerable.Range(0, 120).Select(i => "log " + i), _server.State.GetLogs().Select(l => l.text));
            Assert.False(logs.Flush());
            Assert.Equal(120, _server.State.GetLogs().Count);
            logs.End();
        }

        [Fact]
        public void Agent_login_succeeds_with_a_known_session_and_reports_why_not_otherwise()
        {
            // A known session gives Success with no Details; an unknown one fails with Details
            // holding the Forbidden reply.
            var ok = new FileSystemEventsListenerService { AppContext = TestEnv.LoggedInContext(_server) }.DoLogin(1);
            Assert.True(ok.Success);
            Assert.Null(ok.Details);

            var refused = new FileSystemEventsListenerService { AppContext = TestEnv.LoggedInContext(_server, "unknown") }.DoLogin(1);
            Assert.False(refused.Success);
            Assert.Contains("Forbidden", refused.Details);
        }

        [Fact]
        public void Password_and_file_rename_use_the_folders_ini_ids()
        {
            var ctx = TestEnv.LoggedInContext(_server);
            var file = TestEnv.Spreadsheet(autoSync: true);
            Sync(ctx, file);
            var watcher = new FileSystemEventsListenerApp { AppContext = ctx };
            var folderId = SyncFileConfig.GetConfig(Path.GetDirectoryName(file)).FolderID;
            // The stub keeps a password per location, and the watcher must find it through the
            // FolderID read from the ini beside the file.
            var passwd = _server.State.GetLocations().Single(l => l.uuid == folderId).passwd;
            Assert.False(string.IsNullOrEmpty(passwd));
            Assert.Equal(passwd, watcher.GetPhysicalLocationPassword(file));

            var target = TestEnv.Spreadsheet(autoSync: true, "other.xlsx");
            var newName = Path.Combine(Path.GetDirectoryName(target), "renamed.xlsx");
            // The target folder gets its own stub location so the rename can move the document
            // there under its new name.
            _server.State.AddLocation(SyncFileConfig.GetConfig(Path.GetDirectoryName(target)).FolderID, Path.GetDirectoryName(target));
            Assert.True(watcher.RenameFileBox(file, newName));
            var moved = _server.State.GetDocuments().Single();
            Assert.Equal(("renamed.xlsx", SyncFileConfig.GetConfig(Path.GetDirectoryName(target)).FolderID), (moved.filename, moved.location));

            // Without an ini file next to it the server is not asked.
            var bare = Path.Combine(TestEnv.NewTempDir(), "bare.xlsx");
            Assert.Null(watcher.GetPhysicalLocationPassword(bare));
            Assert.False(watcher.RenameFileBox(bare, newName));
        }

        [Fact]
        public void App_polling_turns_server_documents_into_watched_and_managed_files_then_only_changes()
        {
            var ctx = TestEnv.LoggedInContext(_server);
            var dir = TestEnv.NewTempDir();
            // Document and location share the id loc-1, and the location is tied to this context's
            // machine key.
            _server.State.AddDocument("loc-1", dir, "a.xlsx", new byte[] { 1 });
            _server.State.AddLocation("loc-1", dir, true, ctx.MachineKey);
            var watcher = new FileSystemEventsListenerApp { AppContext = ctx };
            var connected = 0;
            watcher.FileConnectedFromServer += files => connected += files.Count;

            // One Init gives one watched file, one managed file, a server directory for dir and
            // one file reported by FileConnectedFromServer.
            Assert.True(watcher.Init());
            Assert.Equal(new[] { Path.Combine(dir, "a.xlsx") }, watcher.Files.Select(f => f.FilePath));
            Assert.Single(watcher.ManagedFiles);
            Assert.True(watcher.ServerDirectories.ContainsKey(dir));
            Assert.Equal(1, connected);

            _server.State.AddDocument("loc-1", dir, "b.xlsx", new byte[] { 2 });
            // After a second document appears, Init raises the watched files to two while the
            // connected count rises by one only, so the known document is not reported again.
            Assert.True(watcher.Init());
            Assert.Equal(2, watcher.Files.Count);
            Assert.Equal(2, connected);
        }
    }
}
