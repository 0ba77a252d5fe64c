/*
 * Groups ServerLog entries with a machine id, host and device type; ERROR_LOG is a shared,
 * writable static string.
 */
using System.Collections.Generic;

namespace LormeVio.Models
{
    public class ServerLogs
    {
        public string machine_id { get; set; }
        public string machine_host { get; set; }
        public string device_type { get; set; }

        public List<ServerLog> logs { get; set; }

        public static string ERROR_LOG = "error_log";
    }
}
