// Stand-in for the sync server (not the real product): the REST calls the sync core makes, on
// HttpListener bound to 127.0.0.1, answered from ServerState.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class StubSyncServer
    {
        private class Reply
        {
            public int Status;
            public string Body;
        }

        private class Request
        {
            public string Method;
            public string Path;
            public Dictionary<string, string> Query;
            public string ContentType;
            public byte[] Body;

            public string Q(string name)
            {
                string v;
                return Query.TryGetValue(name, out v) ? v : null;
            }
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _sessions;
        private Thread _thread;

        public StubSyncServer(int port, IEnumerable<string> sessions, string dataFile = null)
        {
            Port = port;
            _sessions = new HashSet<string>(sessions ?? Enumerable.Empty<string>());
            State = ServerState.Load(dataFile);
        }

        public int Port { get; }
        public ServerState State { get; }
        public string Url => "http://127.0.0.1:" + Port;

        /// <summary>Where the one line per request goes; null keeps it quiet.</summary>
        public TextWriter Output { get; set; } = Console.Out;

        public void AddSession(string sessionId)
        {
            lock (_sessions)
            {
                _sessions.Add(sessionId);
            }
        }

        /// <summary>A port that was free a moment ago, for tests.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Start()
        {
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _thread = new Thread(Listen) { IsBackground = true, Name = "StubSyncServer" };
            _thread.Start();
        }

        public void Stop()
        {
            try
            {
                _listener.Stop();
                _listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            _thread?.Join(2000);
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            Reply reply;
            var raw = ctx.Request.RawUrl ?? "/";
            var req = new Request { Method = ctx.Request.HttpMethod, ContentType = ctx.Request.ContentType };
            try
            {
                int q = raw.IndexOf('?');
                req.Path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q));
                req.Query = ParseQuery(q < 0 ? "" : raw.Substring(q + 1));
                using (var ms = new MemoryStream())
                {
                    ctx.Request.InputStream.CopyTo(ms);
                    req.Body = ms.ToArray();
                }
                reply = Route(req, ctx.Request.Headers["Cookie"]);
            }
            catch (Exception e)
            {
                reply = Error(500, e.GetType().Name + ": " + e.Message);
            }
            string note = "";
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception e)
            {
                note = " (not sent: " + e.GetType().Name + ")"; // e.g. the listener already answered 411
            }
            Print($"{DateTime.Now:HH:mm:ss} {req.Method} {raw} {reply.Status}{note}");
        }

        private void Print(string line)
        {
            var w = Output;
            if (w != null)
            {
                lock (w)
                {
                    w.WriteLine(line);
                    w.Flush();
                }
            }
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                result[name] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return result;
        }

        /// <summary>Cookie header values by name; RFC 2965 "$Version"/"$Domain" attributes are skipped.</summary>
        private static Dictionary<string, string> ParseCookies(string header)
        {
            var result = new Dictionary<string, string>();
            foreach (var item in (header ?? "").Split(';', ','))
            {
                int eq = item.IndexOf('=');
                string name = eq < 0 ? "" : item.Substring(0, eq).Trim();
                if (name.Length > 0 && !name.StartsWith("$") && !result.ContainsKey(name))
                {
                    result[name] = item.Substring(eq + 1).Trim().Trim('"');
                }
            }
            return result;
        }

        private Reply Route(Request req, string cookieHeader)
        {
            string path = req.Path.Length > 1 ? req.Path.TrimEnd('/') : req.Path;
            if (path == "/health")
            {
                return req.Method == "GET" ? Json(200, new { status = "ok" }) : Error(405, "method not allowed");
            }
            if (!path.StartsWith("/api/"))
            {
                return Error(404, "no such path");
            }
            string session;
            bool known;
            ParseCookies(cookieHeader).TryGetValue("sessionid", out session);
            lock (_sessions)
            {
                known = session != null && _sessions.Contains(session);
            }
            if (!known)
            {
                return Error(403, session == null ? "no sessionid cookie: log in first" : "unknown or expired session");
            }
            switch (path)
            {
                case "/api/badge/login":
                    return Need(req, "POST") ?? Login(req, session);
                case "/api/documents/locations":
                    return req.Method == "GET" ? GetLocations(req) : Need(req, "POST") ?? SetLocations(req);
                case "/api/documents/sync_service_polling/v2":
                    return Need(req, "POST") ?? Polling(req);
                case "/api/documents/sync_test/v2":
                    return Need(req, "GET") ?? SyncTest(req);
                case "/api/documents":
                    return Need(req, "POST") ?? CreateDocument(req);
                case "/api/documents/sync_upload_version":
                    return Need(req, "POST") ?? UploadVersion(req);
                case "/api/documents/relocate_filebox":
                    return Need(req, "PUT") ?? Relocate(req);
                case "/api/documents/physical_location_file_password":
                    return Need(req, "POST") ?? Password(req);
                case "/api/logs/add_log":
                    return Need(req, "POST") ?? AddLog(req);
            }
            return Error(404, "no such path");
        }

        private static Reply Need(Request req, string method)
        {
            return req.Method == method ? null : Error(405, "method not allowed, use " + method);
        }

        private static Reply Json(int status, object body)
        {
            return new Reply { Status = status, Body = JsonConvert.SerializeObject(body) };
        }

        /// <summary>Errors carry {message, code}, the shape the client reads into ServerError.</summary>
        private static Reply Error(int status, string message)
        {
            return Json(status, new { message, code = status });
        }

        private static JObject ReadJson(Request req)
        {
            try
            {
                return JObject.Parse(Encoding.UTF8.GetString(req.Body));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Dictionary<string, MultipartPart> ReadForm(Request req)
        {
            string boundary = Multipart.GetBoundary(req.ContentType);
            var form = new Dictionary<string, MultipartPart>(StringComparer.OrdinalIgnoreCase);
            if (boundary != null)
            {
                foreach (var p in Multipart.Parse(req.Body, boundary).Where(p => p.Name != null))
                {
                    form[p.Name] = p;
                }
            }
            return form;
        }

        private static string Field(Dictionary<string, MultipartPart> form, string name)
        {
            MultipartPart p;
            return form.TryGetValue(name, out p) ? p.Text : null;
        }

        /// <summary>A polling / locations entry (the client's SyncLocation).</summary>
        private static object Entry(StubLocation loc, StubDocument doc)
        {
            return new
            {
                id = doc?.id.ToString(),
                location = loc?.uuid ?? doc?.location,
                filename = doc?.filename,
                is_archive = doc?.archived ?? false,
                uuid = loc?.uuid ?? doc?.location,
                auto_sync = loc?.auto_sync ?? true,
                inode = loc?.inode,
                device = loc?.device,
                parent_inode = loc?.parent_inode,
                dir_created_timestamp = loc?.dir_created_timestamp ?? 0,
                path = loc?.path ?? doc?.path
            };
        }

        private Reply Login(Request req, string session)
        {
            var body = ReadJson(req);
            return Json(200, new { status = "ok", sessionid = session, machine_key = (string)body?["machine_key"] });
        }

        private Reply GetLocations(Request req)
        {
            string machine = req.Q("machine_id");
            lock (State.Sync)
            {
                return Json(200, State.Locations.Where(l => State.BelongsTo(l, machine)).Select(l => Entry(l, null)).ToList());
            }
        }

        private Reply SetLocations(Request req)
        {
            var body = ReadJson(req);
            if (body == null || !(body["locations"] is JArray))
            {
                return Error(400, "expected {machine_id, locations:[...]}");
            }
            string machine = (string)body["machine_id"] ?? req.Q("machine_id");
            int created = 0, updated = 0, skipped = 0;
            lock (State.Sync)
            {
                foreach (var item in (JArray)body["locations"])
                {
                    var loc = item.ToObject<StubLocation>();
                    if (loc == null || string.IsNullOrWhiteSpace(loc.uuid))
                    {
                        skipped++;
                        continue;
                    }
                    loc.machine = machine;
                    if (State.UpsertLocation(loc))
                    {
                        created++;
                    }
                    else
                    {
                        updated++;
                    }
                }
                State.Save();
            }
            return Json(201, new { created, updated, skipped });
        }

        private Reply Polling(Request req)
        {
            var body = ReadJson(req);
            if (body == null)
            {
                return Error(400, "expected {sync_last_stamp, org_last_stamp, machine_id}");
            }
            double syncStamp = (double?)body["sync_last_stamp"] ?? 0;
            double orgStamp = (double?)body["org_last_stamp"] ?? 0;
            string machine = (string)body["machine_id"];
            lock (State.Sync)
            {
                // sync_list: files in this machine's folders; org_list: every file (the managed-files view).
                var sync = State.Documents.Where(d => d.stamp > syncStamp && State.BelongsTo(State.FindLocation(d.location), machine)).ToList();
                var org = State.Documents.Where(d => d.stamp > orgStamp).ToList();
                return Json(200, new
                {
                    sync_list = sync.Select(d => Entry(State.FindLocation(d.location), d)).ToList(),
                    sync_last_update_stamp = sync.Select(d => d.stamp).DefaultIfEmpty(syncStamp).Max(),
                    sync_response_code = sync.Count > 0 ? 200 : 304,
                    org_list = org.Select(d => Entry(State.FindLocation(d.location), d)).ToList(),
                    org_last_update_stamp = org.Select(d => d.stamp).DefaultIfEmpty(orgStamp).Max(),
                    org_response_code = org.Count > 0 ? 200 : 304
                });
            }
        }

        private Reply SyncTest(Request req)
        {
            lock (State.Sync)
            {
                var doc = State.FindDocument(req.Q("location"), req.Q("filename"));
                if (doc == null)
                {
                    return Json(200, new { status = 200, document_id = 0 });
                }
                bool same = doc.Latest != null && ServerState.Same(doc.Latest.md5, req.Q("md5"));
                return Json(200, new { status = same ? 304 : 200, document_id = doc.id });
            }
        }

        private Reply CreateDocument(Request req)
        {
            var form = ReadForm(req);
            MultipartPart file;
            string locationUuid = Field(form, "location_uuid");
            if (!form.TryGetValue("file", out file) || string.IsNullOrWhiteSpace(locationUuid))
            {
                return Error(400, "multipart fields location_uuid and file are required");
            }
            string filename = req.Q("f_name") ?? file.FileName;
            if (string.IsNullOrWhiteSpace(filename))
            {
                return Error(400, "f_name is required");
            }
            long created;
            lock (State.Sync)
            {
                if (State.FindLocation(locationUuid) == null)
                {
                    bool autoSync;
                    State.UpsertLocation(new StubLocation
                    {
                        uuid = locationUuid,
                        path = req.Q("path"),
                        auto_sync = !bool.TryParse(Field(form, "auto_sync"), out autoSync) || autoSync,
                        device = Field(form, "drive"),
                        inode = Field(form, "inode"),
                        parent_inode = Field(form, "parent_inode"),
                        dir_created_timestamp = long.TryParse(Field(form, "dir_created_timestamp"), out created) ? created : 0,
                        machine = Field(form, "machine_id")
                    });
                }
                var doc = State.CreateDocument(locationUuid, req.Q("path"), filename, file.Data);
                State.Save();
                return Json(201, new
                {
                    document = new
                    {
                        id = doc.id,
                        document_id = doc.id,
                        name = req.Q("document_name") ?? req.Q("name") ?? filename,
                        uuid = locationUuid,
                        latest_version_id = doc.Latest.id,
                        create_time = (long)doc.stamp
                    },
                    document_version = new { name = filename, location_uuid = locationUuid, current_version_id = doc.Latest.id }
                });
            }
        }

        private Reply UploadVersion(Request req)
        {
            var form = ReadForm(req);
            MultipartPart file;
            if (!form.TryGetValue("file", out file))
            {
                return Error(400, "multipart field file is required");
            }
            string filename = Field(form, "name") ?? req.Q("f_name") ?? file.FileName;
            lock (State.Sync)
            {
                var doc = State.FindDocument(Field(form, "location_uuid"), filename);
                if (doc == null)
                {
                    return Error(404, "no document " + filename + " in location " + Field(form, "location_uuid"));
                }
                var version = State.NewVersion(doc, file.Data);
                State.Save();
                return Json(201, new { document_version_id = version.id, document_id = doc.id });
            }
        }

        private Reply Relocate(Request req)
        {
            var body = ReadJson(req);
            if (body == null)
            {
                return Error(400, "expected {oldlocation, newlocation, machine_id, newname, oldname}");
            }
            string oldLocation = (string)body["oldlocation"], newLocation = (string)body["newlocation"];
            string oldName = (string)body["oldname"], newName = (string)body["newname"];
            lock (State.Sync)
            {
                var doc = State.FindDocument(oldLocation, oldName);
                var target = State.FindLocation(newLocation);
                if (doc == null || target == null)
                {
                    return Error(404, doc == null ? "no document " + oldName + " in location " + oldLocation : "no location " + newLocation);
                }
                var other = State.FindDocument(newLocation, newName);
                if (other != null && other != doc)
                {
                    return Error(409, "location " + newLocation + " already has " + newName);
                }
                doc.location = target.uuid;
                doc.filename = newName;
                doc.path = target.path;
                doc.stamp = State.NewStamp();
                State.Save();
                return Json(200, new { document_id = doc.id, location = doc.location, filename = doc.filename });
            }
        }

        private Reply Password(Request req)
        {
            var body = ReadJson(req);
            lock (State.Sync)
            {
                var loc = body == null ? null : State.FindLocation((string)body["location"]);
                return loc == null ? Error(404, "no such location") : Json(200, new { passwd = loc.passwd });
            }
        }

        private Reply AddLog(Request req)
        {
            var body = ReadJson(req);
            if (body == null)
            {
                return Error(400, "expected {machine_id, machine_host, device_type, logs:[...]}");
            }
            var logs = (body["logs"] as JArray ?? new JArray()).OfType<JObject>().Select(l => new StubLog
            {
                received = DateTime.UtcNow,
                machine_id = (string)body["machine_id"],
                machine_host = (string)body["machine_host"],
                device_type = (string)body["device_type"],
                action = (string)l["action"],
                text = (string)l["text"],
                location = (string)l["location"],
                file_name = (string)l["file_name"],
                datetime = (long?)l["datetime"] ?? 0
            }).ToList();
            lock (State.Sync)
            {
                State.Logs.AddRange(logs);
                State.Save();
            }
            foreach (var l in logs)
            {
                Print($"  log {l.machine_id} [{l.action}] {l.text}" + (l.file_name == null ? "" : " file=" + l.file_name) + (l.location == null ? "" : " location=" + l.location));
            }
            return Json(200, new { received = logs.Count });
        }
    }
}
