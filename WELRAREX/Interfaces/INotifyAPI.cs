/*
 * Sends a NotifyMessage; when the caller names no pipe, pipeId defaults to -1.
 */
using WELRAREX.PipeModels;

namespace WELRAREX.Interfaces
{
    public interface INotifyAPI
    {
        bool SendMessage(NotifyMessage nm, int pipeId=-1);
    }
}
