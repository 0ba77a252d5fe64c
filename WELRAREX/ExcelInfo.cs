/*
 * Copies a source file into the cache directory under a new GUID name, then has an
 * IExcelDataProvider initialise and compute an MD5 of that copy. Init must run before PostProcess,
 * which deletes the copy only if PrepareFile made one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WELRAREX.Interfaces;
using DRCommon;

namespace WELRAREX
{
    public class ExcelInfo
    {
        /// <summary>
        /// Set once PrepareFile has made a cache copy; PostProcess deletes FilePath only when this
        /// is true.
        /// </summary>
        private bool _needDelete;

        private readonly IAppContext _appContext;

        public ExcelInfo(IAppContext appContext)
        {
            _appContext = appContext;
        }

        public string FilePath { get; private set; }
        public string OrigFileNameOnly { get; private set; }
        public string OrigFileFullPath { get; private set; }
        public string MD5 { get; private set; }

        private string PrepareFile(string file)
        {
            // A fresh GUID name means a repeated call never overwrites an earlier copy, and
            // FileUtils.GetExtension of the source is appended to it.
            var tmpFile = Path.Combine(_appContext.CacheDir, Guid.NewGuid() + FileUtils.GetExtension(file));
            LogHelper.Debug("Copying from " + file + " to " + tmpFile);
            ProcessUtils.CopyFile(file, tmpFile, 5);
            LogHelper.Debug("After Copying from " + file + " to " + tmpFile);
            _needDelete = true;

            return tmpFile;
        }

        public void PostProcess()
        {
            if (_needDelete)
            {
                LogHelper.Debug("Deleting " + FilePath);
                FileUtils.DeleteFiles(new List<string> { FilePath });
            }
        }

        /// <summary>
        /// The copy is made before the try, so a copy failure reaches the caller instead of
        /// returning false. Provider failures, including Init returning false, are logged and give
        /// false with MD5 unset. FilePath is set in both cases, so PostProcess can still remove the
        /// copy.
        /// </summary>
        public bool Init(string fileFullPath, string fileNameOnly, IExcelDataProvider provider)
        {
            OrigFileNameOnly = fileNameOnly;
            OrigFileFullPath = fileFullPath;
            FilePath = PrepareFile(OrigFileFullPath);

            var dataReady = false;
            try
            {
                if (!provider.Init())
                {
                    throw new InvalidOperationException("Init returned false");
                }
                LogHelper.Debug("Start provider " + provider.Name);

                // The hash is taken from the cache copy, not from the original path.
                MD5 = provider.GetMD5(FilePath);
                dataReady = true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("Provider {2} failed. Error syncing file {0} {1}", FilePath, ex.Message, provider.Name);
            }
            return dataReady;
        }
    }
}
