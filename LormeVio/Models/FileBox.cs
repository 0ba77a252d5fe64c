/*
 * A data contract whose snake_case members serialize a file box: its names and format, a location
 * uuid, path and machine id, the auto-save, location-based and auto-sync flags, and the
 * directory's inode, drive, parent inode and creation timestamp. These directory fields use the
 * same names as the identity fields in SyncFileConfig.
 */
using System.Runtime.Serialization;

namespace LormeVio.Models
{
    [DataContract]
    public class FileBox
    {
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string file_format { get; set; }
        [DataMember]
        public string document_name { get; set; }
        [DataMember]
        public string location_uuid { get; set; }
        [DataMember]
        public string filename { get; set; }
        [DataMember]
        public string path { get; set; }
        [DataMember]
        public string machine_id { get; set; }
        [DataMember]
        public bool auto_save { get; set; }
        [DataMember]
        public bool location_based { get; set; }
        [DataMember]
        public bool auto_sync { get; set; }
        [DataMember]
        public string inode { get; set; }
        [DataMember]
        public string drive { get; set; }
        [DataMember]
        public string parent_inode { get; set; }
        [DataMember]
        public long dir_created_timestamp { get; set; }
    }

}
