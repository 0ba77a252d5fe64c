using WELRAREX.PipeModels;

namespace WELRAREX.Interfaces
{
    /// <summary>
    /// Raised after a message is handled, with whether handling succeeded.
    /// </summary>
    public delegate void AfterMessage(NotifyMessage m, object sender, bool success);

    public interface IMessageHandler
    {
        /// <summary>
        /// The pipe index tells which pipe the raw string came in on.
        /// </summary>
        bool OnMessage(string str, int pipeIndex);
        bool SendMessage(NotifyMessage nm);
        event AfterMessage AfterMessageHandler;
    }
}
