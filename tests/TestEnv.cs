using System;
using System.IO;
using StubServer;
using WELRAREX.Models;
using WELRAREX.Providers;
using Xunit;
using ZaldeNia;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// Temp folders, and an ApplicationContext whose per-user storage lies in one of them.
    /// </summary>
    public static class TestEnv
    {
        public static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static TestEnv()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewTempDir());
            // Several apps with their timers and waiting retries share this process.
            System.Threading.ThreadPool.SetMinThreads(100, 100);
        }

        /// <summary>
        /// Per-user storage and the working folder (Settings.xml, FolderSettings.xml) in new temp
        /// folders.
        /// </summary>
        public static T NewContext<T>() where T : ApplicationContext, new()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewTempDir());
            Environment.CurrentDirectory = NewTempDir();
            return new T();
        }

        public static ApplicationContext NewContext()
        {
            return NewContext<ApplicationContext>();
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                System.Threading.Thread.Sleep(200);
            }
        }

        public static StubSyncServer StartServer()
        {
            var server = new StubSyncServer(StubSyncServer.FreePort(), new[] { "s1" }) { Output = TextWriter.Null };
            server.Start();
            return server;
        }

        public static ConfigSettings Login(StubSyncServer server, string session = "s1")
        {
            return new ConfigSettings { ServerUrl = server.Url, SessionId = session, CsrfToken = "csrf", AccountType = "enterprise" };
        }

        /// <summary>
        /// A context initialised with settings pointing at the stub server, as the app sets it up.
        /// </summary>
        public static ApplicationContext LoggedInContext(StubSyncServer server, string session = "s1")
        {
            var ctx = NewContext();
            ctx.Init(Login(server, session));
            ctx.ExcelDataProvidersObject = new ExcelProvider();
            return ctx;
        }

        /// <summary>
        /// A folder with its ini file, and a spreadsheet in it.
        /// </summary>
        public static string Spreadsheet(bool autoSync, string name = "book.xlsx", string content = "v1")
        {
            var dir = NewTempDir();
            SyncFileConfig.WriteIniFromSyncLocation(dir, autoSync, null);
            var file = Path.Combine(dir, name);
            File.WriteAllText(file, content);
            return file;
        }
    }
}
