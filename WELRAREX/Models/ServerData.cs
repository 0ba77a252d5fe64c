/*
 * Wire and storage models for folder sync. Folder configuration lives in FolderSettings, which is
 * read from XML and then either mapped into the ServerDirectory list sent as JSON by
 * ToServerFolderMappings or turned into a DirectorySetting by Create, which resolves aliases and
 * filesystem identity for the folder. Document responses carry helpers that turn missing parts
 * into 0. SyncLocation extends SyncLocationBase with file-level fields and is what the polling
 * response lists, while SetSyncLocations collects the base form per machine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using AutoMapper;
using DotNetUtils;
using DRCommon;
using Newtonsoft.Json;
using RestSharp;

namespace WELRAREX.Models
{
    [DataContract]
    public class ServerDirectory
    {
        [DataMember]
        public string path { get; set; }

        [DataMember]
        public string include { get; set; }
        [DataMember]
        public string exclude { get; set; }
        [DataMember]
        public bool subfolders { get; set; }
        [DataMember]
        public bool autosync { get; set; }
    }

    [DataContract]
    public class ServerFolderMappings
    {
        [DataMember]
        public string folder_mappings { get; set; } // Serialized JSON version of ServerDirectory[]
    }

    [DataContract]
    public class DirectorySetting
    {
        [DataMember]
        public string path { get; set; }

        [DataMember]
        public List<ServerDirectory> aliases { get; set; }

        [DataMember]
        public string nodeId { get; set; }
        [DataMember]
        public string devId { get; set; }
        [DataMember]
        public string exclude { get; set; }
        [DataMember]
        public string include { get; set; }
        [DataMember]
        public long createTimestampUtcMs { get; set; }
        [DataMember]
        public bool autoSync { get; set; }

        /// <summary>
        /// Builds the server form of a folder: the first alias is always the configured path
        /// itself, and the creation timestamp is computed in the initializer, so an error reading
        /// the directory creation time is not caught and reaches the caller.
        /// </summary>
        public static DirectorySetting Create(FolderSettings folder)
        {
            // The timestamp value is multiplied by 1000 and truncated to long, so 1.2345 becomes
            // 1234.
            DirectorySetting res = new DirectorySetting()
            {
                aliases = new List<ServerDirectory>() {
                    new ServerDirectory() { path = folder.FolderPath }
                },
                autoSync = folder.AutoSync,
                include = folder.IncludeRegEx.GetValueOrEmpty(),
                exclude = folder.ExcludeRegEx.GetValueOrEmpty(),
                path = folder.FolderPath,
                createTimestampUtcMs = (long)(DateUtils.UnixTimestampWithMilliseconds(folder.FolderPath.GetDirectoryCreateTimeUtc()) * 1000)
        };

            // Only local paths get a second alias, since a path starting with \\ is already in
            // universal form. If resolving fails, a warning is logged and the setting keeps just
            // the one alias.
            try
            {
                if (!folder.FolderPath.StartsWith(@"\\"))
                {
                    string dirAlias = folder.FolderPath.GetUniversalName();

                    LogHelper.Info("GetUniversalName: " + dirAlias + " => " + folder.FolderPath);
                    res.aliases.Add(new ServerDirectory()
                    {
                        path = dirAlias
                    });
                }
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("Can not resolve GetUniversalName for: " + folder.FolderPath);
            }

            // When extra info is unavailable, nodeId and devId stay null and the setting is still
            // returned.
            DirectoryUtils.DirectoryExtraInfo extraInfo;
            if (folder.FolderPath.GetDirectoryExtraInfo(out extraInfo))
            {
                res.nodeId = extraInfo.INode.ToString();
                res.devId = extraInfo.DeviceId.ToString();
            }
            else
            {
                LogHelper.Warn("Can not GetDirectoryExtraInfo for: " + folder.FolderPath);
            }

            return res;
        }
    }

    [DataContract]
    public class CheckDocumentResponse
    {
        [DataMember]
        public int status;

        [DataMember]
        public int document_id;
    }

    [DataContract]
    public class Document
    {
        [DataMember]
        public int id;

        [DataMember]
        public int document_id;

        [DataMember]
        public long create_time;

        [DataMember]
        public int? latest_version_id;

        [DataMember]
        public string name;

        [DataMember]
        public string uuid;
    }

    [DataContract]
    public class DocumentVersion
    {
        [DataMember]
        public string name;

        [DataMember]
        public string location_uuid;

        [DataMember]
        public int? current_version_id;
    }

    [DataContract]
    public class DocumentUploadResponse
    {
        [DataMember]
        public int document_version_id;
    }

    [DataContract]
    public class CreateDocumentResponse
    {
        [DataMember]
        public DocumentVersion document_version;

        [DataMember]
        public Document document;

        /// <summary>
        /// Not marked DataMember, so the data contract serializer neither reads nor writes it.
        /// </summary>
        public System.Net.HttpStatusCode httpResult;

        /// <summary>
        /// Returns 0 when the response, its document_version or current_version_id is missing, so
        /// callers cannot tell a missing id from an id of 0.
        /// </summary>
        public static int GetSafeDocumentVersionId(CreateDocumentResponse response)
        {
            if (response == null || response.document_version == null || response.document_version.current_version_id == null)
            {
                return 0;
            }

            return response.document_version.current_version_id.Value;
        }

        /// <summary>
        /// Same convention: 0 when the response or its document is null, otherwise document.id.
        /// </summary>
        public static int GetSafeDocumentId(CreateDocumentResponse response)
        {
            if (response == null || response.document == null)
            {
                return 0;
            }

            return response.document.id;
        }
    }

    [DataContract]
    public class SyncLocationBase
    {
        [DataMember]
        public string uuid;

        [DataMember]
        public bool auto_sync;

        [DataMember]
        public string inode;

        [DataMember]
        public string device;

        [DataMember]
        public string parent_inode;

        [DataMember]
        public long dir_created_timestamp;

        [DataMember]
        public string path;
        // including directory, without filename
    }

    [DataContract]
    public class PasswordResponse
    {
        [DataMember]
        public string passwd;
    }

    [DataContract]
    public class SyncLocation :
        SyncLocationBase
    {
        /// <summary>
        /// Cache for FullPath; it is filled on first read and not reset when path or filename
        /// change later.
        /// </summary>
        private string _fullPath = null;

        [DataMember]
        public string id;

        [DataMember]
        public string location;

        [DataMember]
        public string filename;

        [DataMember]
        public bool is_archive;

        /// <summary>
        /// Builds a lookup key from id and the lowercased location and filename, so keys differ
        /// only by id or by text that differs beyond case. For example, id 7, location C:\Docs and
        /// filename A.txt give 7_c:\docs_a.txt. location and filename must be non-null, or ToLower
        /// throws.
        /// </summary>
        public string GetKey()
        {
            return this.id + "_" + this.location.ToLower() + "_" + this.filename.ToLower();
        }

        /// <summary>
        /// Joins path and filename with Path.Combine once; if filename is itself rooted, Combine
        /// returns filename alone.
        /// </summary>
        public string FullPath
        {
            get
            {
                if (_fullPath == null)
                {
                    _fullPath = System.IO.Path.Combine(path, filename);
                }

                return _fullPath;
            }
        }

        /// <summary>
        /// Copies only the base fields from the config; id, location and filename stay null, so
        /// GetKey throws until they are set.
        /// </summary>
        public static SyncLocation Create(SyncFileConfig syncFileConfig)
        {
            return new SyncLocation()
            {
                path = syncFileConfig.Directory,
                uuid = syncFileConfig.FolderID,
                auto_sync = syncFileConfig.AutoSync,
                device = syncFileConfig.Drive,
                dir_created_timestamp = syncFileConfig.DirCreatedAt,
                inode = syncFileConfig.INode,
                parent_inode = syncFileConfig.ParentINode
            };
        }
    }

    // Response object to polling request.
    [DataContract]
    public class SyncServicePollingResponse
    {
        /// <summary>
        /// The Name values fix the wire field names, so the C# property names can change without
        /// affecting deserialization.
        /// </summary>
        [DataMember(Name = "org_list")]
        public ConcurrentBag<SyncLocation> OrgList { get; set; }

        [DataMember(Name = "org_last_update_stamp")]
        public double OrgLastUpdateStamp { get; set; }

        [DataMember(Name = "org_response_code")]
        public int OrgResponseCode { get; set; }

        [DataMember(Name = "sync_list")]
        public ConcurrentBag<SyncLocation> SyncList { get; set; }

        [DataMember(Name = "sync_last_update_stamp")]
        public double SyncLastUpdateStamp { get; set; }

        [DataMember(Name = "sync_response_code")]
        public int SyncResponseCode { get; set; }
    }

    // Simple request to Cloud to reflect the locations on the local machine
    [DataContract]
    public class SetSyncLocations
    {
        [DataMember]
        public string machine_id;

        [DataMember]
        public List<SyncLocationBase> locations;

        /// <summary>
        /// 100 is only the initial capacity of the list; more locations can still be added.
        /// </summary>
        public static SetSyncLocations NewObject(string machine)
        {
            return new SetSyncLocations()
            {
                locations = new List<SyncLocationBase>(100),
                machine_id = machine
            };
        }
    }

    // State of the file from the DB synchronization stand-point
    public class FileState
    {
        public int Id { get; set; }
        public string FilePath { get; set; }
        public DateTime FileModifiedUtc { get; set; }
        public string FolderId { get; set; }
        public int DocumentId { get; set; }

        public DateTime? DeletedDate { get; set; }
        public DateTime RecordModifiedUtc { get; set; }

        public bool AutoSyncFolder { get; set; }
    }

    // Everything about single folder
    public class FolderSettings
    {
        /// <summary>
        /// Plain value for code and JSON; XML uses the CDATA wrapper below instead.
        /// </summary>
        [XmlIgnore]
        public string FolderPath { get; set; }

        /// <summary>
        /// Exposes FolderPath as a CDATA section so XmlSerializer writes it under the FolderPath
        /// element without escaping, while JsonIgnore keeps it out of JSON. The getter builds a new
        /// section from a fresh XmlDocument on each read, and the setter copies the text back, so a
        /// null section throws.
        /// </summary>
        [XmlElement("FolderPath")]
        [JsonIgnore]
        public System.Xml.XmlCDataSection FolderPathCDATA
        {
            get
            {
                return new System.Xml.XmlDocument().CreateCDataSection(FolderPath);
            }
            set
            {
                FolderPath = value.Value;
            }
        }

        [XmlElement]
        public bool FolderIncludeSub { get; set; }

        [XmlIgnore]
        public string IncludeRegEx { get; set; }

        /// <summary>
        /// Same CDATA wrapping as FolderPathCDATA, for IncludeRegEx.
        /// </summary>
        [XmlElement("IncludeRegEx")]
        [JsonIgnore]
        public System.Xml.XmlCDataSection IncludeRegExCDATA
        {
            get
            {
                return new System.Xml.XmlDocument().CreateCDataSection(IncludeRegEx);
            }
            set
            {
                IncludeRegEx = value.Value;
            }
        }

        [XmlIgnore]
        public string ExcludeRegEx { get; set; }

        /// <summary>
        /// Same pattern, for ExcludeRegEx.
        /// </summary>
        [XmlElement("ExcludeRegEx")]
        [JsonIgnore]
        public System.Xml.XmlCDataSection ExcludeRegExCDATA
        {
            get
            {
                return new System.Xml.XmlDocument().CreateCDataSection(ExcludeRegEx);
            }
            set
            {
                ExcludeRegEx = value.Value;
            }
        }

        [XmlElement]
        public bool AutoSync { get; set; }

        /// <summary>
        /// Defaults to true, so an XML record without a FolderEnabled element deserializes as
        /// enabled.
        /// </summary>
        [XmlElement]
        public bool FolderEnabled { get; set; } = true;

        /// <summary>
        /// Runtime-only state: XmlIgnore keeps it and the next two properties out of the XML file,
        /// though JSON still includes them.
        /// </summary>
        [XmlIgnore]
        public bool IsOnline { get; set; }

        [XmlIgnore]
        public bool IsNetworkFolder { get; set; }

        [XmlIgnore]
        public DateTime? LastPermissionCheck { get; set; }

        /// <summary>
        /// Reads an XML file of FolderSettings, maps each entry to a ServerDirectory through the
        /// static AutoMapper configuration, and returns the list as JSON, the form held in
        /// ServerFolderMappings.folder_mappings. Any failure, such as a missing file, bad XML or an
        /// unmapped type, is logged and yields null.
        /// </summary>
        public static string ToServerFolderMappings(string filePath)
        {
            try
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<WELRAREX.Models.FolderSettings>));
                using (var reader = new System.IO.StreamReader(filePath))
                {
                    var sourceList = (List<WELRAREX.Models.FolderSettings>) serializer.Deserialize(reader);
                    var model = Mapper.Map<List<WELRAREX.Models.FolderSettings>, List<WELRAREX.Models.ServerDirectory>>(sourceList);
                    return Utils.SerializeJSON(model);
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("ToServerFolderMappings " + filePath);
            }

            return null;
        }
    }
}
