/*
 * Tracks sync operations by URL: Begin, Success and Fail each find or create the URL's entry,
 * stamp one UTC time on it, then log. Init must run first because it creates the list; before
 * that, any of these calls throws. Nothing in this class removes entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetUtils.Interfaces;
using WELRAREX.Interfaces;
using DRCommon;

namespace WELRAREX.Models
{
    public class OperationsStatusMonitor: IOperationsNotify
    {
        public List<OperationStatus> SyncOperations { get; set; }

        /// <summary>
        /// Matches the URL exactly and appends a new entry when none exists, so the first event for
        /// a URL creates it.
        /// </summary>
        protected IOperationStatus AddOrGet(string url)
        { 
            var res = SyncOperations.FirstOrDefault(a => a.Url == url);
            if (res != null) return res;

            res = new OperationStatus() {Url = url};
            SyncOperations.Add(res);
            return res;
        }

        public void Begin(string url)
        {
            var  res = AddOrGet(url);
            res.LastAttempt = DateTime.UtcNow;

            LogHelper.Debug("Begin {0}", url);
        }

        public void Fail(string url)
        {
            var res = AddOrGet(url);
            res.LastFailAttempt = DateTime.UtcNow;

            LogHelper.Debug("Fail {0}", url);
        }

        public bool Init(IAppContext context)
        {
            SyncOperations = new List<OperationStatus>();
            return true;
        }

        public void Success(string url)
        {
            var res = AddOrGet(url);
            res.LastSuccessAttempt = DateTime.UtcNow;

            LogHelper.Debug("Success {0}", url);
        }

        /// <summary>
        /// Returns null when no entry matches; unlike AddOrGet it never adds one.
        /// </summary>
        public IOperationStatus Get(string url)
        {
            return SyncOperations.FirstOrDefault(a => a.Url.CmpNoCase(url));
        }
    }
}
