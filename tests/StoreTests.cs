/*
 * Tests local storage: FilesDao on a real SQLite file, SyncFileConfig ini files in temporary
 * folders, and the validity and equality of ConfigSettings. TestEnv.NewContext supplies the
 * database path and the ini file name these classes read, so it runs first. The FilesDao test
 * makes all its calls in one sequence on one database, so each assertion depends on the rows the
 * earlier steps left.
 */
using System;
using System.Data.SQLite;
using System.IO;
using LormeVio.DB;
using WELRAREX.DB;
using WELRAREX.Models;
using Xunit;

namespace BackEnd.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// Builds a row with a fixed UTC modified time so the value read back can be compared
        /// exactly; status defaults to Completed.
        /// </summary>
        private static DBFile Row(string path, string folder, int docId, SyncStatus status = SyncStatus.Completed)
        {
            return new DBFile { Path = path, FolderId = folder, DocumentId = docId, Status = status, Modified = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), ModifiedStatus = DateTime.UtcNow };
        }

        [Fact]
        public void FilesDao_keeps_rows_by_path_in_a_real_sqlite_file()
        {
            var ctx = TestEnv.NewContext();
            var dao = new FilesDao();
            Assert.True(dao.Init(ctx));
            // Init is expected to create the database file under the context's path.
            Assert.True(File.Exists(Path.Combine(ctx.LocalSqlDatabasePath, ctx.LocalDBFileName)));

            Assert.True(dao.AddOrUpdate(Row("/d/a/book.xlsx", "f1", 7)));
            var got = dao.GetFileByPath("/d/a/book.xlsx");
            Assert.Equal(("f1", 7, SyncStatus.Completed), (got.FolderId, got.DocumentId, got.Status));
            // DateTime equality compares ticks and ignores the kind, so a value with the same
            // ticks and no kind matches what is read back.
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), got.Modified);

            // An update without a document id keeps the stored one; a new id replaces it.
            Assert.True(dao.AddOrUpdate(Row("/d/a/book.xlsx", "f2", 0, SyncStatus.Idle)));
            got = dao.GetFileByPath("/d/a/book.xlsx");
            Assert.Equal(("f2", 7, SyncStatus.Idle), (got.FolderId, got.DocumentId, got.Status));
            dao.AddOrUpdate(Row("/d/a/book.xlsx", "f2", 9));
            Assert.Equal(9, dao.GetFileByPath("/d/a/book.xlsx").DocumentId);
            Assert.Null(dao.GetFileByPath("/d/a/other.xlsx"));

            dao.AddOrUpdate(Row("/d/b/one.xlsx", "fb", 1));
            dao.AddOrUpdate(Row("/d/b/two.xlsx", "fb", 2));
            dao.AddOrUpdate(Row("/d/c/two.xlsx", "fc", 3));
            dao.AddOrUpdate(Row("/d/c/atwo.xlsx", "fc", 4));
            Assert.True(dao.Delete("/d/a/book.xlsx"));
            // Delete reports whether a row went, so deleting the same path twice returns false the
            // second time.
            Assert.False(dao.Delete("/d/a/book.xlsx"));
            Assert.Null(dao.GetFileByPath("/d/a/book.xlsx"));

            // Name and folder id must both match: two.xlsx exists in fb and fc, only the fc row
            // goes, and atwo.xlsx, whose name ends in two.xlsx, stays.
            Assert.False(dao.DeleteByLocationAndFile("two.xlsx", "nope"));
            Assert.True(dao.DeleteByLocationAndFile("two.xlsx", "fc"));
            Assert.NotNull(dao.GetFileByPath("/d/b/two.xlsx"));
            Assert.Null(dao.GetFileByPath("/d/c/two.xlsx"));
            Assert.NotNull(dao.GetFileByPath("/d/c/atwo.xlsx"));

            // With the trailing separator both rows under /d/b/ are removed.
            Assert.True(dao.DeleteByDirectory("/d/b/"));
            Assert.Null(dao.GetFileByPath("/d/b/one.xlsx"));
            Assert.Null(dao.GetFileByPath("/d/b/two.xlsx"));

            // A folder rename passes the old folder without a separator; a sibling sharing its
            // prefix keeps its rows.
            dao.AddOrUpdate(Row("/d/e/one.xlsx", "fe", 5));
            dao.AddOrUpdate(Row("/d/ee/one.xlsx", "fee", 6));
            Assert.True(dao.DeleteByDirectory("/d/e"));
            Assert.Null(dao.GetFileByPath("/d/e/one.xlsx"));
            Assert.NotNull(dao.GetFileByPath("/d/ee/one.xlsx"));

            // A lookup leaves no statement open, so another connection can write to the file.
            using (var other = new SQLiteConnection("Data Source=" + Path.Combine(ctx.LocalSqlDatabasePath, ctx.LocalDBFileName) + ";Default Timeout=1"))
            {
                other.Open();
                // The raw SQL names the table files_sync_stats and its Path column, so it must
                // follow any change to that schema; the one second timeout makes a held lock fail
                // quickly.
                using (var delete = new SQLiteCommand("DELETE from files_sync_stats WHERE [Path] = @Path", other))
                {
                    delete.Parameters.AddWithValue("@Path", "/d/ee/one.xlsx");
                    Assert.Equal(1, delete.ExecuteNonQuery());
                }
            }
            dao.ShutDown();
        }

        [Fact]
        public void SyncFileConfig_writes_reads_and_renews_a_copied_folder()
        {
            TestEnv.NewContext(); // sets the ini file name
            var dir = TestEnv.NewTempDir();
            // A folder with no ini gives null.
            Assert.Null(SyncFileConfig.TryInitConfigFile(dir));

            var written = SyncFileConfig.WriteIniFromSyncLocation(dir, true, null);
            Assert.True(File.Exists(Path.Combine(dir, SyncFileConfig.INI_FILE_NAME)));
            var read = SyncFileConfig.TryInitConfigFile(dir);
            Assert.Equal((written.FolderID, dir, true), (read.FolderID, read.Directory, read.AutoSync));
            // Reading the ini also yields the folder's inode, drive and a non-zero creation time.
            Assert.False(string.IsNullOrEmpty(read.INode));
            Assert.False(string.IsNullOrEmpty(read.Drive));
            Assert.NotEqual(0, read.DirCreatedAt);

            // An existing ini stays as it is without a server location, and takes the server's
            // uuid when one differs.
            Assert.Equal(written.FolderID, SyncFileConfig.WriteIniFromSyncLocation(dir, false, null).FolderID);
            var server = new SyncLocation { uuid = "server-uuid", path = dir, auto_sync = false, location = "server-uuid" };
            // A server location with a different uuid replaces both FolderID and AutoSync, as the
            // following GetConfig calls show.
            Assert.Equal("server-uuid", SyncFileConfig.WriteIniFromSyncLocation(dir, true, server).FolderID);
            Assert.Equal(("server-uuid", false), (SyncFileConfig.GetConfig(dir).FolderID, SyncFileConfig.GetConfig(dir).AutoSync));

            // The ini carried into a copied folder gets a new identity there.
            var copy = TestEnv.NewTempDir();
            File.Copy(Path.Combine(dir, SyncFileConfig.INI_FILE_NAME), Path.Combine(copy, SyncFileConfig.INI_FILE_NAME));
            // The copied ini still holds the old folder's identity, so reading it in the copy
            // gives a new FolderID, the copy's path and its own inode, and GetConfig then returns
            // that same new id.
            var renewed = SyncFileConfig.TryInitConfigFile(copy);
            Assert.NotEqual("server-uuid", renewed.FolderID);
            Assert.Equal(copy, renewed.Directory);
            Assert.NotEqual(read.INode, renewed.INode);
            Assert.Equal(renewed.FolderID, SyncFileConfig.GetConfig(copy).FolderID);

            // So does an ini without a parent inode, as a root folder's is.
            var noParent = SyncFileConfig.GetConfig(dir);
            noParent.ParentINode = null;
            var copy2 = TestEnv.NewTempDir();
            // SaveToFile is expected to return true after writing the altered config into the new
            // folder.
            Assert.True(noParent.SaveToFile(Path.Combine(copy2, SyncFileConfig.INI_FILE_NAME)));
            Assert.NotEqual("server-uuid", SyncFileConfig.TryInitConfigFile(copy2).FolderID);
        }

        [Fact]
        public void ConfigSettings_validity_and_the_equality_that_decides_a_new_login()
        {
            // Valid means a CSRF token with a session id, or a user name, non-blank password and
            // server URL; a session without a token, or a blank password, is not valid.
            Assert.True(new ConfigSettings { CsrfToken = "t", SessionId = "s" }.IsValidConfig());
            Assert.True(new ConfigSettings { UserName = "u", Password = "p", ServerUrl = "http://x" }.IsValidConfig());
            Assert.False(new ConfigSettings { SessionId = "s", ServerUrl = "http://x" }.IsValidConfig());
            Assert.False(new ConfigSettings { UserName = "u", Password = " ", ServerUrl = "http://x" }.IsValidConfig());

            var a = new ConfigSettings { SessionId = "s", CsrfToken = "t", ServerUrl = "http://x", AccountType = "free" };
            var b = new ConfigSettings { SessionId = "s", CsrfToken = "t", ServerUrl = "http://x", AccountType = "premium" };
            // Equality ignores AccountType but not SessionId, and == with null on either side
            // gives a result instead of throwing.
            Assert.True(a == b);
            Assert.True(a.Equals(b));
            b.SessionId = "other";
            Assert.True(a != b);
            Assert.False(a == null);
            Assert.True((ConfigSettings)null == null);
        }
    }
}
