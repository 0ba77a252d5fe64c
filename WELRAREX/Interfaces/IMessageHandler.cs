/*
 * Handles messages. OnMessage takes raw text and a pipe index, SendMessage sends a NotifyMessage,
 * and AfterMessageHandler is exposed as an event.
 */
using WELRAREX.PipeModels;

namespace WELRAREX.Interfaces
{
    public interface IMessageHandler
    {
        bool OnMessage(string str, int pipeIndex);
        bool SendMessage(NotifyMessage nm);
        event AfterMessage AfterMessageHandler;
    }
}
