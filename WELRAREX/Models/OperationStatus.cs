/*
 * Per-URL record of the latest attempt, success and failure times; each is null until first
 * recorded.
 */
using System;
using DotNetUtils.Interfaces;

namespace WELRAREX.Models
{
    public class OperationStatus: IOperationStatus
    { 
        public string Url { get; set; }
        public DateTime? LastAttempt { get; set; }
        public DateTime? LastSuccessAttempt { get; set; }
        public DateTime? LastFailAttempt { get; set; }
    }
}
