// Stand-in for Windows Explorer's shell windows (the SHDocVw and Shell32 COM interop), not the real
// thing: each line of the file named by the environment variable SHELL_WINDOWS_FILE is one open
// Explorer window showing that folder. No variable or no file means no windows. The file is read
// each time a ShellWindows is created.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shell32;

namespace SHDocVw
{
    public interface InternetExplorer
    {
        string FullName { get; }
        object Document { get; }
        string LocationURL { get; }
    }

    public class ShellWindows : IEnumerable
    {
        private readonly List<InternetExplorer> _windows = new List<InternetExplorer>();

        public ShellWindows()
        {
            var file = Environment.GetEnvironmentVariable("SHELL_WINDOWS_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return;
            }
            _windows.AddRange(File.ReadAllLines(file).Where(l => l.Trim().Length > 0).Select(l => new ExplorerWindow(l.Trim())));
        }

        public IEnumerator GetEnumerator()
        {
            return _windows.GetEnumerator();
        }
    }

    internal class ExplorerWindow : InternetExplorer, IShellFolderViewDual2
    {
        private readonly string _path;

        public ExplorerWindow(string path)
        {
            _path = path;
        }

        public string FullName => "explorer.exe";
        public object Document => this;
        public string LocationURL => new Uri(Path.GetFullPath(_path)).AbsoluteUri;
        public Folder Folder => new ShellFolder(_path);
    }
}

namespace Shell32
{
    public interface IShellFolderViewDual2
    {
        Folder Folder { get; }
    }

    public interface Folder
    {
        FolderItems Items();
        object Application { get; }
    }

    public interface FolderItems
    {
        /// <summary>
        /// Without an index, the folder itself.
        /// </summary>
        FolderItem Item();
    }

    public interface FolderItem
    {
        string Path { get; }
    }

    internal class ShellFolder : Folder, FolderItems, FolderItem
    {
        public ShellFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public object Application => null;

        public FolderItems Items()
        {
            return this;
        }

        public FolderItem Item()
        {
            return this;
        }
    }
}
