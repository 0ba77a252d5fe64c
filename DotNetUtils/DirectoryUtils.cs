using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Unix.Native;

namespace DotNetUtils
{
    public static class DirectoryUtils
    {
        public const string WILDCARD = "*";

        /// <summary>
        /// Identity of a folder: inode, device and creation time.
        /// </summary>
        public struct DirectoryExtraInfo
        {
            public ulong INode;
            public uint DeviceId;
            public long DirCreateTimeUtcMs;
        }

        /// <summary>
        /// The per-user data folder.
        /// </summary>
        public static string CurrentUserFolderPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public static bool GetDirectoryExtraInfo(this string dir, out DirectoryExtraInfo info)
        {
            info = new DirectoryExtraInfo();
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir) || Syscall.stat(dir, out Stat st) != 0)
            {
                return false;
            }
            info.INode = st.st_ino;
            info.DeviceId = (uint)st.st_dev;
            info.DirCreateTimeUtcMs = (long)(GetDirectoryCreateTimeUtc(dir) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            return true;
        }

        public static bool GetDirectoryInode(string dir, out DirectoryExtraInfo info)
        {
            return GetDirectoryExtraInfo(dir, out info);
        }

        public static string GetParentDir(string dir)
        {
            return Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        }

        public static DateTime GetDirectoryCreateTimeUtc(this string dir)
        {
            return Directory.GetCreationTimeUtc(dir);
        }

        /// <summary>
        /// Mapped drives don't exist here, so a path is its own universal name.
        /// </summary>
        public static string GetUniversalName(this string path)
        {
            return path;
        }

        /// <summary>
        /// Tries to create and delete a file in the folder.
        /// </summary>
        public static bool IsDirectoryWritable(string dir)
        {
            try
            {
                var probe = Path.Combine(dir, "." + Guid.NewGuid().ToString("N") + ".tmp");
                using (File.Create(probe, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string NormalizePath(string path)
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar) : full;
        }

        public static bool IsSamePath(this string a, string b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }
            return string.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);
        }

        public static string DirectoryEnsureBackslash(this string dir)
        {
            return dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The files of the list that lie under dir.
        /// </summary>
        public static IList<string> GetFilesUnderDirectory(this string dir, List<string> files)
        {
            var prefix = dir.DirectoryEnsureBackslash();
            return files.Where(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Files of the folder, oldest write first.
        /// </summary>
        public static List<FileInfo> GetFilesByLastModifiedFile(string dir, string wildcard)
        {
            return new DirectoryInfo(dir).GetFiles(wildcard).OrderBy(f => f.LastWriteTimeUtc).ToList();
        }

        /// <summary>
        /// Walks dir (and its sub-folders matching wildcard when recursive). With filePatterns
        /// null it returns every folder, dir included. With it given (file names or wildcards) it
        /// returns the files that match one of them, or, when dirsOnly, the folders that hold such
        /// a file. When applyRegEx is set, includeRegEx must and excludeRegEx must not match the
        /// full path of a returned entry. Folders that can't be read are left out and go to errors
        /// when given.
        /// </summary>
        public static List<string> GetFilesOrDirsRecursive(this string dir, string wildcard, string includeRegEx = null, string excludeRegEx = null,
            bool applyRegEx = true, List<string> filePatterns = null, bool recursive = true, List<string> errors = null, bool dirsOnly = false)
        {
            var res = new List<string>();
            var dirs = new Queue<string>();
            dirs.Enqueue(dir);
            while (dirs.Count > 0)
            {
                var current = dirs.Dequeue();
                try
                {
                    var subs = Directory.GetDirectories(current, wildcard);
                    if (filePatterns == null)
                    {
                        AddIfMatches(res, current, applyRegEx, includeRegEx, excludeRegEx);
                    }
                    else
                    {
                        var files = filePatterns.SelectMany(p => Directory.GetFiles(current, p)).Distinct()
                            .Where(f => !applyRegEx || Matches(f, includeRegEx, excludeRegEx)).ToList();
                        if (dirsOnly)
                        {
                            if (files.Any()) res.Add(current);
                        }
                        else
                        {
                            res.AddRange(files);
                        }
                    }
                    if (recursive)
                    {
                        foreach (var sub in subs)
                        {
                            dirs.Enqueue(sub);
                        }
                    }
                }
                catch (Exception ex)
                {
                    errors?.Add(current + " - error=" + ex.Message);
                }
            }
            return res;
        }

        private static void AddIfMatches(List<string> res, string path, bool applyRegEx, string includeRegEx, string excludeRegEx)
        {
            if (!applyRegEx || Matches(path, includeRegEx, excludeRegEx))
            {
                res.Add(path);
            }
        }

        private static bool Matches(string path, string includeRegEx, string excludeRegEx)
        {
            return (string.IsNullOrEmpty(includeRegEx) || Regex.IsMatch(path, includeRegEx, RegexOptions.IgnoreCase)) &&
                   (string.IsNullOrEmpty(excludeRegEx) || !Regex.IsMatch(path, excludeRegEx, RegexOptions.IgnoreCase));
        }
    }
}
