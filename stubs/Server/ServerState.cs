// Stand-in for the sync server (not the real product): the state it keeps, saved as JSON when a
// data file is given. Every read or change goes through the lock on Sync.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace StubServer
{
    /// <summary>A registered folder. An empty machine means "any machine".</summary>
    public class StubLocation
    {
        public string uuid;
        public string path;
        public bool auto_sync = true;
        public string inode;
        public string device;
        public string parent_inode;
        public long dir_created_timestamp;
        public string machine;
        public string passwd;
    }

    public class StubVersion
    {
        public int id;
        public string md5;
        public long size;
        public DateTime created;
    }

    /// <summary>A synced file. stamp is raised whenever its polling entry changes.</summary>
    public class StubDocument
    {
        public int id;
        public string location;
        public string filename;
        public string path;
        public bool archived;
        public double stamp;
        public List<StubVersion> versions = new List<StubVersion>();

        [JsonIgnore]
        public StubVersion Latest => versions.Count == 0 ? null : versions[versions.Count - 1];
    }

    public class StubLog
    {
        public DateTime received;
        public string machine_id;
        public string machine_host;
        public string device_type;
        public string action;
        public string text;
        public string location;
        public string file_name;
        public long datetime;
    }

    public class ServerState
    {
        public List<StubLocation> Locations = new List<StubLocation>();
        public List<StubDocument> Documents = new List<StubDocument>();
        public List<StubLog> Logs = new List<StubLog>();
        public int LastDocumentId;
        public int LastVersionId;
        public double LastStamp;

        /// <summary>Lock this to read the public lists from another thread.</summary>
        [JsonIgnore]
        public readonly object Sync = new object();

        [JsonIgnore]
        public string DataFile { get; set; }

        /// <summary>Reads the data file when it exists and fills in what a hand edit left out.</summary>
        public static ServerState Load(string dataFile)
        {
            var state = new ServerState();
            if (!string.IsNullOrEmpty(dataFile) && File.Exists(dataFile))
            {
                state = JsonConvert.DeserializeObject<ServerState>(File.ReadAllText(dataFile)) ?? new ServerState();
            }
            state.DataFile = dataFile;
            state.Locations = state.Locations ?? new List<StubLocation>();
            state.Documents = state.Documents ?? new List<StubDocument>();
            state.Logs = state.Logs ?? new List<StubLog>();
            foreach (var l in state.Locations.Where(l => string.IsNullOrEmpty(l.passwd)))
            {
                l.passwd = NewPassword();
            }
            state.LastDocumentId = Math.Max(state.LastDocumentId, state.Documents.Select(d => d.id).DefaultIfEmpty(0).Max());
            state.LastVersionId = Math.Max(state.LastVersionId,
                state.Documents.SelectMany(d => d.versions ?? new List<StubVersion>()).Select(v => v.id).DefaultIfEmpty(0).Max());
            foreach (var d in state.Documents)
            {
                d.versions = d.versions ?? new List<StubVersion>();
                if (d.id <= 0)
                {
                    d.id = ++state.LastDocumentId;
                }
                foreach (var v in d.versions.Where(v => v.id <= 0))
                {
                    v.id = ++state.LastVersionId;
                }
                if (d.stamp <= 0)
                {
                    d.stamp = state.NewStamp();
                }
                state.LastStamp = Math.Max(state.LastStamp, d.stamp);
            }
            state.Save();
            return state;
        }

        /// <summary>Writes the data file (when there is one); the caller holds Sync.</summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(DataFile))
            {
                return;
            }
            string tmp = DataFile + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
            if (File.Exists(DataFile))
            {
                File.Delete(DataFile);
            }
            File.Move(tmp, DataFile);
        }

        /// <summary>Unix seconds with milliseconds, always above the last stamp given out.</summary>
        public double NewStamp()
        {
            double now = Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, 3);
            LastStamp = Math.Max(now, Math.Round(LastStamp + 0.001, 3));
            return LastStamp;
        }

        public static string NewPassword()
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }

        public static string Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(data ?? new byte[0]).Select(b => b.ToString("x2")));
            }
        }

        public static bool Same(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public StubLocation FindLocation(string uuid)
        {
            return Locations.FirstOrDefault(l => Same(l.uuid, uuid));
        }

        /// <summary>The live (not archived) document of that file name in that location.</summary>
        public StubDocument FindDocument(string locationUuid, string filename)
        {
            return Documents.LastOrDefault(d => !d.archived && Same(d.location, locationUuid) && Same(d.filename, filename));
        }

        public bool BelongsTo(StubLocation location, string machine)
        {
            return location == null || string.IsNullOrEmpty(location.machine) || Same(location.machine, machine);
        }

        /// <summary>Inserts or updates by uuid; a new location gets a password. Returns true when new.</summary>
        public bool UpsertLocation(StubLocation given)
        {
            var loc = FindLocation(given.uuid);
            bool created = loc == null;
            if (created)
            {
                loc = new StubLocation { uuid = given.uuid, passwd = NewPassword() };
                Locations.Add(loc);
            }
            bool moved = !created && !Same(loc.path, given.path);
            loc.path = given.path;
            loc.auto_sync = given.auto_sync;
            loc.inode = given.inode;
            loc.device = given.device;
            loc.parent_inode = given.parent_inode;
            loc.dir_created_timestamp = given.dir_created_timestamp;
            loc.machine = string.IsNullOrEmpty(given.machine) ? loc.machine : given.machine;
            if (moved)
            {
                foreach (var d in Documents.Where(d => Same(d.location, loc.uuid)))
                {
                    d.path = loc.path;
                    d.stamp = NewStamp();
                }
            }
            return created;
        }

        /// <summary>A new document with its first version, or a new version when the file is known.</summary>
        public StubDocument CreateDocument(string locationUuid, string path, string filename, byte[] bytes)
        {
            var doc = FindDocument(locationUuid, filename);
            if (doc == null)
            {
                doc = new StubDocument
                {
                    id = ++LastDocumentId,
                    location = locationUuid,
                    filename = filename,
                    path = FindLocation(locationUuid)?.path ?? path,
                    stamp = NewStamp()
                };
                Documents.Add(doc);
            }
            NewVersion(doc, bytes);
            return doc;
        }

        public StubVersion NewVersion(StubDocument doc, byte[] bytes)
        {
            var v = new StubVersion { id = ++LastVersionId, md5 = Md5(bytes), size = bytes?.Length ?? 0, created = DateTime.UtcNow };
            doc.versions.Add(v);
            return v;
        }

        // ---- thread-safe calls for tests and tools ----

        public StubLocation AddLocation(string uuid, string path, bool autoSync = true, string machine = null)
        {
            lock (Sync)
            {
                UpsertLocation(new StubLocation { uuid = uuid, path = path, auto_sync = autoSync, machine = machine });
                Save();
                return FindLocation(uuid);
            }
        }

        /// <summary>Creates the location (any machine, auto sync) when it is new.</summary>
        public StubDocument AddDocument(string locationUuid, string path, string filename, byte[] bytes)
        {
            lock (Sync)
            {
                if (FindLocation(locationUuid) == null)
                {
                    UpsertLocation(new StubLocation { uuid = locationUuid, path = path });
                }
                var doc = CreateDocument(locationUuid, path, filename, bytes);
                Save();
                return doc;
            }
        }

        /// <summary>Deep copies, so the caller may keep them while the server goes on.</summary>
        private static List<T> Copy<T>(List<T> list)
        {
            return JsonConvert.DeserializeObject<List<T>>(JsonConvert.SerializeObject(list));
        }

        public List<StubLog> GetLogs()
        {
            lock (Sync)
            {
                return Copy(Logs);
            }
        }

        public List<StubDocument> GetDocuments()
        {
            lock (Sync)
            {
                return Copy(Documents);
            }
        }

        public List<StubLocation> GetLocations()
        {
            lock (Sync)
            {
                return Copy(Locations);
            }
        }
    }
}
