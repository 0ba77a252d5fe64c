/*
 * Builds relative API paths for the server; ServerUrl is kept separately and is not joined to any
 * of these paths. The machine id given at construction, and the md5 and folder id in SyncTestFile,
 * are inserted as given, so they must already be URL-safe. File names, paths and names passed to
 * the methods are URL-encoded.
 */
using System.Net;

namespace WELRAREX.Models
{
    public class Urls
    {
        private readonly string _machine;

        public Urls(string machine)
        {
            _machine = machine;
        }

        public string ServerUrl { get; set; }

        /// <summary>
        /// Each argument is encoded separately; for example, a path of "a b&amp;c" becomes
        /// "a+b%26c", since WebUtility.UrlEncode turns spaces into +.
        /// </summary>
        public string CreateFileBox(string f_name, string path, string name, string document_name)
        {
            return "/api/documents/?f_name=" + WebUtility.UrlEncode(f_name) +
                   "&path=" + WebUtility.UrlEncode(path) +
                   "&name=" + WebUtility.UrlEncode(name) +
                   "&document_name=" + WebUtility.UrlEncode(document_name);
        }

        /// <summary>
        /// Identical to the GetSyncLocations path.
        /// </summary>
        public string SetSyncLocations
        {
            get { return "/api/documents/locations?machine_id=" + _machine; }
        }

        public string GetSyncLocations
        {
            get { return "/api/documents/locations?machine_id=" + _machine; }
        }

        public string SyncLocations
        {
            get { return "/api/documents/sync_list?machine_id=" + _machine; }
        }

        public string UploadFileToDocument(string fileName)
        {
            return "/api/documents/sync_upload_version?format=json&f_name=" + WebUtility.UrlEncode(fileName);
        }

        public string SyncServicePolling => "/api/documents/sync_service_polling/v2";

        public string SyncTestFile(string md5, string folderId, string fileName)
        {
            return "/api/documents/sync_test/v2?machine_id=" + _machine + "&md5=" + md5 + "&location=" + folderId +
                   "&filename=" + WebUtility.UrlEncode(fileName);
        }

        public string RenameFilebox => "/api/documents/relocate_filebox";

        /// <summary>
        /// GetSyncDirectories and PutSyncDirectories build the same path.
        /// </summary>
        public string GetSyncDirectories => "/api/badge/" + _machine + "/directories";
        public string PutSyncDirectories => "/api/badge/" + _machine + "/directories";

        public string AddLogs => "/api/logs/add_log";

        public string GetLastLogs => "/api/badge/polling";

        public string Health => "/health";

        public string Login => "/api/badge/login";

        public string GetPassword => "/api/documents/physical_location_file_password";

        public string CommandsPolling => "/api/badge/polling_cache_commands";
        /// <summary>
        /// The command id becomes the last path segment; for example, 7 gives
        /// /api/badge/commands/7.
        /// </summary>
        public string UpdateCommand(int id)
        {
            return $"/api/badge/commands/{id}";
        }

    }
}
