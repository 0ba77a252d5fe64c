/*
 * One log entry with text, action, location and file name. Its datetime is fixed when the entry is
 * constructed, as the current UTC time in Unix timestamp form, and has no setter.
 */
using DRCommon;
using System;

namespace LormeVio.Models
{
    public class ServerLog
    {
        private long _datetime;

        public ServerLog()
        {
            _datetime = DateUtils.UnixTimestampLong(DateTime.UtcNow);// sets current
        }
        public string text { get; set; }
        public string action { get; set; }
        public string location { get; set; }
        public string file_name { get; set; }

        public long datetime {
            get { return _datetime; }
        }

    }
}
