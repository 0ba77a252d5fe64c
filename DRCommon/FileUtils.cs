/*
 * Small file helpers and a retrying file copy. Most helpers catch their own exceptions and log a
 * warning or an error instead of throwing. The exceptions are GetAllFileText, CalculateMD5 and
 * CopyFile, which let failures reach the caller. The readers open files with sharing flags, so a
 * file that another process holds open for writing can still be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace DRCommon
{
    public static class FileUtils
    {
        public static string GetAllFileText(string file)
        {
            // ReadWrite|Delete sharing lets the read succeed while another process writes to the
            // file or deletes it.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// DateUtils.WinMinTimeUtc when the file is missing or unreadable.
        /// </summary>
        public static DateTime GetFileLastWriteUtc(string file)
        {
            try
            {
                // A missing file and a failing call both give WinMinTimeUtc, so callers test for
                // that value rather than catching.
                return File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateUtils.WinMinTimeUtc;
            }
            catch (Exception)
            {
                return DateUtils.WinMinTimeUtc;
            }
        }

        public static bool SaveAllTextToFile(string file, string text, bool append)
        {
            try
            {
                if (append)
                {
                    // AppendAllText creates the file when it does not exist.
                    File.AppendAllText(file, text);
                }
                else
                {
                    File.WriteAllText(file, text);
                }
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("SaveAllTextToFile " + file);
                return false;
            }
        }

        public static void SafeRemoveFileAttributes(string file, FileAttributes attributes)
        {
            try
            {
                if (File.Exists(file))
                {
                    // Clears only the given bits. For example, passing ReadOnly|Hidden removes
                    // those two and keeps Archive.
                    File.SetAttributes(file, File.GetAttributes(file) & ~attributes);
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn("SafeRemoveFileAttributes " + file);
            }
        }

        public static void SafeSetFileAttributes(string file, FileAttributes attributes)
        {
            try
            {
                // There is no existence check here, so a missing file throws inside the try and
                // only logs a warning.
                File.SetAttributes(file, File.GetAttributes(file) | attributes);
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn("SafeSetFileAttributes " + file);
            }
        }

        public static void SafeDeleteFile(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn("SafeDeleteFile " + file);
            }
        }

        public static void DeleteFiles(List<string> files)
        {
            files.ForEach(SafeDeleteFile);
        }

        public static string GetExtension(string file)
        {
            return Path.GetExtension(file);
        }

        public static string CalculateMD5(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Gives 32 lowercase hex characters: BitConverter's "A1-B2-…" loses its dashes and
                // its case.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    public static class ProcessUtils
    {
        /// <summary>
        /// Copies a file that another program may hold open, trying again up to retries times
        /// one second apart; the last failure is thrown.
        /// </summary>
        public static void CopyFile(string source, string destination, int retries)
        {
            // The exception filter retries only IOException, and only while i < retries. With
            // retries = 3, tries 1 and 2 sleep one second each and the failure of try 3
            // propagates. With retries ≤ 1 the first failure propagates. Any other exception is
            // thrown at once.
            for (int i = 1; ; i++)
            {
                try
                {
                    using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var to = new FileStream(destination, FileMode.Create, FileAccess.Write))
                    {
                        from.CopyTo(to);
                    }
                    return;
                }
                catch (IOException) when (i < retries)
                {
                    Thread.Sleep(DateUtils.Seconds1);
                }
            }
        }
    }
}
