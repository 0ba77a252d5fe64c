/*
 * Models for notifications and per-file sync reports: NotifyMessage carries a typed notification
 * with its data and outcome, while FileReport and SyncProgress describe the result for one file
 * and the total file count.
 */
using System;
using System.Runtime.Serialization;
using WELRAREX.Models;

namespace WELRAREX.PipeModels
{
    public class FileReport
    {
        public string ResolvedDir { get; set; }
        public string FilePath { get; set; }
        public SyncResult Result { get; set; }
        public DateTime? UTCTime { get; set; }
        /// <summary>
        /// Holds the time as a number alongside the nullable UTCTime; nothing here keeps the two in
        /// step.
        /// </summary>
        public long UTCTimeStamp { get; set; }
        public int DocumentId { get; set; }
        public string ErrorInfo { get; set; }
        public string FolderId { get; set; }
    }

    [DataContract]
    public class NotifyMessage
    {
        [DataMember]
        public NotifyMessageType MessageType { get; set; }
        [DataMember]
        public string Data { get; set; }
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public string ErrorMessage { get; set; }

        public NotifyMessage()
        {

        }

        /// <summary>
        /// Always sets Success to true and leaves ErrorMessage null, whereas a message built with
        /// the parameterless constructor starts with Success false.
        /// </summary>
        public static NotifyMessage Create(string id, NotifyMessageType type, string data = null)
        {
            return new NotifyMessage() {Id = id, MessageType = type, Data = data, Success = true};
        }
    }

    public class SyncProgress
    {
        public FileReport File { get; set; }
        public int TotalFiles { get; set; }
    }
}
