using System;

namespace DotNetUtils.Interfaces
{
    /// <summary>
    /// Receives the begin, success and failure of each server operation, keyed by its URL.
    /// </summary>
    public interface IOperationsNotify
    {
        void Begin(string url);
        void Success(string url);
        void Fail(string url);
        IOperationStatus Get(string url);
    }

    public interface IOperationStatus
    {
        DateTime? LastAttempt { get; set; }
        DateTime? LastSuccessAttempt { get; set; }
        DateTime? LastFailAttempt { get; set; }
    }

    /// <summary>
    /// An item that SearchableQueue can find by its key.
    /// </summary>
    public interface ISearchableItem
    {
        string GetKey();
    }
}
