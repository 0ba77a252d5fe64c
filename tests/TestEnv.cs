using System;
using System.IO;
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

        public static ApplicationContext NewContext()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewTempDir());
            return new ApplicationContext();
        }
    }
}
