/*
 * Persists per-file sync state in a SQLite table, one row per path, with DBFile as the row shape.
 * Init must run first: it creates the database file and its directory if missing, opens the single
 * connection that every other method shares, and ensures the table, its Path index and the
 * DocumentId column exist. AddOrUpdate reads the row by path and then either inserts or updates
 * it. Writes and most deletes go through RunSqlWithParams, which wraps each statement in a
 * transaction and retries it. Times are stored as Unix timestamps, and ShutDown closes the
 * connection.
 */
using System;
using System.Data.SQLite;
using WELRAREX.Interfaces;
using DRCommon;

namespace WELRAREX.DB
{
    public class FilesDao : IFilesDao
    {
        /// <summary>
        /// Opened once in Init and reused by every query, so it is null until Init runs.
        /// </summary>
        private SQLiteConnection _dbConnection;
        /// <summary>
        /// Concatenated straight into the SQL text, so it must stay a plain identifier.
        /// </summary>
        private string _tableName = "files_sync_stats";

        public bool Init(IAppContext appContext)
        {
            LogHelper.Info("Initializing Files Dao");
            string dbFilePath = System.IO.Path.Combine(appContext.LocalSqlDatabasePath, appContext.LocalDBFileName);

            // On first run, the directory and an empty SQLite file are created before connecting.
            if (!System.IO.File.Exists(dbFilePath))
            {
                LogHelper.Info("Creating SQLite file " + dbFilePath + " for the first time.");
                System.IO.Directory.CreateDirectory(appContext.LocalSqlDatabasePath);
                SQLiteConnection.CreateFile(dbFilePath);
            }

            _dbConnection =
                new SQLiteConnection(@"Data Source=" + dbFilePath + ";Version=3;");
            _dbConnection.Open();

            // Column order here is the order GetFileByPath reads by index: Id, Path, FolderId,
            // Modified, ModifiedStatus, Status, DocumentId. The Path index serves the lookups and
            // deletes by path.
            using (SQLiteCommand command =
                new SQLiteCommand(
                    "CREATE TABLE if not exists " + _tableName +
                    "([Id] INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, FolderId TEXT, Modified DATETIME, ModifiedStatus DATETIME, Status INT default 0, DocumentId INT default 0); CREATE INDEX if not exists Path_index ON " + _tableName + " (Path)",
                    _dbConnection))
            {
                command.ExecuteNonQuery();
                // Adds DocumentId to tables created without it. When the column already exists the
                // ALTER throws, and the empty catch lets Init carry on.
                try {
                    command.CommandText = "ALTER TABLE " + _tableName + " ADD COLUMN DocumentId INT default 0;";
                    command.ExecuteNonQuery();
                 }
                catch {}
            }
            // Reaching here always returns true; failures in creating or opening the database
            // throw instead.
            return true;
        }



        public void ShutDown()
        {
            // Close errors are swallowed so that shutdown does not throw, and the null checks
            // cover a call made before Init.
            try
            {
                _dbConnection?.Close();
                _dbConnection?.Dispose();
            }
            catch
            {
            }
        }

        public LormeVio.DB.DBFile GetFileByPath(string path)
        {
            // Exact match on Path; SQLite's default binary comparison for TEXT makes it
            // case-sensitive.
            using (SQLiteCommand command =
                new SQLiteCommand("SELECT * from " + _tableName + " WHERE [Path] = @Path", _dbConnection))
            {
                command.Parameters.AddRange(new[]
                {
                    new SQLiteParameter("@Path", path)
                });
                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        // Returns the first matching row only; any further rows with the same path
                        // are ignored.
                        while (reader.Read())
                        {
                            // FolderId may be NULL, so it is read as an object and mapped to null
                            // rather than going through GetString.
                            var folderId = reader.GetValue(2);
                            // Modified and ModifiedStatus hold the Unix timestamps that
                            // AddOrUpdate writes, and they are turned back into UTC DateTimes
                            // here.
                            return new LormeVio.DB.DBFile
                            {
                                Path = reader.GetString(1),
                                FolderId = folderId != null && folderId != DBNull.Value ? folderId as string : null,
                                Modified = reader.GetInt64(3).UnixTimestampToUtcDateTime(),
                                ModifiedStatus = reader.GetInt64(4).UnixTimestampToUtcDateTime(),
                                Status = (Models.SyncStatus) reader.GetInt32(5),
                                DocumentId = reader.GetInt32(6),
                            };
                        }
                    }
                }
            }
            // Null means no row exists for this path, and AddOrUpdate relies on that to choose
            // INSERT.
            return null;
        }

        /// <summary>
        /// Delete all. This is used when we want to force re-download, probably after upgrade of server DB.
        /// </summary>
        public void DeleteAll()
        {
            // Unlike the other deletes, this runs directly without RunSqlWithParams' transaction
            // and retries. Errors are only logged, so the caller cannot tell that rows were left
            // behind.
            try
            {
                using (SQLiteCommand command = new SQLiteCommand("DELETE from " + _tableName, _dbConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error deleting DB");
            }
        }

        public bool AddOrUpdate(LormeVio.DB.DBFile file)
        {
            {
                // Two steps: a read by path decides between INSERT and UPDATE. The table has no
                // unique constraint on Path, so this check is what keeps one row per path.
                var oldFile = GetFileByPath(file.Path);
                if (oldFile == null)
                {
                    // True when at least one row was written. RunSqlWithParams returns 0 when no
                    // attempt completed.
                    return RunSqlWithParams(
                        "INSERT INTO " + _tableName +
                        " ([Path], [Modified], [ModifiedStatus], [FolderId], [Status], [DocumentId]) VALUES (@Path, @Modified, @ModifiedStatus, @FolderId, @Status, @DocumentId)",
                        new[]
                        {
                            new SQLiteParameter("@Path", file.Path),
                            new SQLiteParameter("@Modified", file.Modified.UnixTimestampLong()),
                            new SQLiteParameter("@ModifiedStatus", file.ModifiedStatus.UnixTimestampLong()),
                            new SQLiteParameter("@FolderId", file.FolderId),
                            new SQLiteParameter("@Status", (int)file.Status),
                            new SQLiteParameter("@DocumentId", file.DocumentId),
                        }
                        ) > 0;
                }
                // DocumentId is written only when it is positive, so an update carrying 0 keeps
                // the stored id; for example, a row holding 42 stays at 42 when a later result has
                // DocumentId 0.
                if (file.DocumentId > 0)
                {
                    // update with document_id
                    {
                        return RunSqlWithParams(
                            "UPDATE " + _tableName +
                            " SET[Modified] = @Modified, [FolderId] = @FolderId, [ModifiedStatus] = @ModifiedStatus, [Status]=@Status, [DocumentId]=@DocumentId WHERE [Path] = @Path", new[]
                            {
                                new SQLiteParameter("@Path", file.Path),
                                new SQLiteParameter("@Modified", file.Modified.UnixTimestampLong()),
                                new SQLiteParameter("@Status", (int)file.Status),
                                new SQLiteParameter("@FolderId", file.FolderId),
                                new SQLiteParameter("@ModifiedStatus", file.ModifiedStatus.UnixTimestampLong()),
                                new SQLiteParameter("@DocumentId", file.DocumentId),
                            }) > 0;
                    }
                }
                // The same update without DocumentId. It returns false when no row matched the
                // path.
                return RunSqlWithParams(
                    "UPDATE " + _tableName +
                    " SET[Modified] = @Modified, [FolderId] = @FolderId, [ModifiedStatus] = @ModifiedStatus, [Status]= @Status WHERE [Path] = @Path", new[]
                    {
                        new SQLiteParameter("@Path", file.Path),
                        new SQLiteParameter("@Modified", file.Modified.UnixTimestampLong()),
                        new SQLiteParameter("@Status", (int)file.Status),
                        new SQLiteParameter("@FolderId", file.FolderId),
                        new SQLiteParameter("@ModifiedStatus", file.ModifiedStatus.UnixTimestampLong()),
                    }) > 0;


            }
        }
        /// <summary>
        /// Runs one non-query statement on the shared connection, in its own transaction. It
        /// returns the row count from ExecuteNonQuery, or 0 if that call never completed.
        /// </summary>
        private int RunSqlWithParams(string sql, SQLiteParameter[] parameters)
        {
            int recordsCount = 0;
            // Returning true ends the retries and false asks for another attempt, as the use in
            // CheckIfNeedToRewriteIni also shows.
            Retry.DoWithRetry(() =>
            {
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(sql, _dbConnection))
                    {
                        using (var transaction = command.Connection.BeginTransaction())
                        {
                            // Each attempt builds a new command and adds the same parameter
                            // objects to it again.
                            command.Parameters.AddRange(parameters);
                            recordsCount = command.ExecuteNonQuery();
                            transaction.Commit();
                            return true;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Failures are only logged as warnings; the transaction is disposed without
                    // Commit, which rolls it back before the next attempt.
                    ex.LogExceptionWarn("RunSqlWithParams error.");
                }
                return false;
            }, DateUtils.Seconds2, 10, null);
            return recordsCount;
        }

        /// <summary>
        /// Escapes the LIKE wildcards of a value for a pattern with ESCAPE '!'.
        /// </summary>
        private static string EscapeLike(string value)
        {
            // The escape character is doubled first so that later escapes are not escaped again;
            // for example, "a_b!%" becomes "a!_b!!!%".
            return value.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");
        }

        public bool DeleteByLocationAndFile(string file, string folderId)
        {
            try
            {
                LogHelper.Info("DeleteByLocationAndFile in FilesDao file=" + file + " folderId=" + folderId);
                // The file is matched as the whole path or as its last part after a separator, so
                // "a.txt" does not match "ba.txt"; _ and % in the name are escaped.
                var name = EscapeLike(file);
                // With file "a_1.txt" and separator '\', @File is "a!_1.txt" and @Path is
                // "%\a!_1.txt". A row is deleted only if its FolderId also equals folderId, so a
                // NULL FolderId never matches. SQLite's LIKE ignores ASCII case, so "A_1.TXT"
                // matches too.
                return RunSqlWithParams(
                    "DELETE from " + _tableName + " WHERE ([Path] LIKE @File ESCAPE '!' OR [Path] LIKE @Path ESCAPE '!') AND [FolderId] = @FolderId", new[]
                    {
                        new SQLiteParameter("@File", name),
                        new SQLiteParameter("@Path", "%" + System.IO.Path.DirectorySeparatorChar + name),
                        new SQLiteParameter("@FolderId", folderId)
                    }) > 0;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error deleting by location and file in local DB " + file + " " + folderId);
            }
            // False covers both the case where no row matched and the case where an exception
            // occurred.
            return false;
        }

        public bool DeleteByDirectory(string path)
        {
            try
            {
                LogHelper.Info("DeleteByDirectory in FilesDao " + path);
                // The directory itself and paths under it after a separator, so "C:\\Docs" keeps
                // the rows under "C:\\Docs2"; _ and % in the path are escaped.
                var dir = EscapeLike(path.TrimEnd('\\', '/'));
                // For "C:\Docs\" the trailing separator is trimmed, giving the patterns "C:\Docs"
                // and "C:\Docs\%". There is no folder-id filter here, and a null path throws
                // inside the try and yields false.
                return RunSqlWithParams(
                    "DELETE from " + _tableName + " WHERE [Path] LIKE @Dir ESCAPE '!' OR [Path] LIKE @Path ESCAPE '!'", new[]
                    {
                        new SQLiteParameter("@Dir", dir),
                        new SQLiteParameter("@Path", dir + System.IO.Path.DirectorySeparatorChar + "%")
                    }) > 0;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error deleting by directory in local DB " + path);
            }
            return false;
        }

        public bool Delete(string fullPath)
        {
            try
            {
                LogHelper.Info("Delete in FilesDao " + fullPath);
                // Exact, case-sensitive match on the full path, unlike the LIKE-based deletes
                // above.
                return RunSqlWithParams(
                    "DELETE from " + _tableName + " WHERE [Path] = @Path", new[]
                    {
                        new SQLiteParameter("@Path", fullPath)
                    }) > 0;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error deleting local DB " + fullPath);
            }
            return false;
        }
    }
}
