/*
 * Log sink set up from the app context. Entries go in through Add and are written out by Flush;
 * End closes it.
 */
using WELRAREX.Interfaces;
using LormeVio.Models;

namespace LormeVio.Interfaces
{
    public interface ILogManager
    {
        bool Init(IAppContext appContext);
        bool End();
        void Add(ServerLog log);
        bool Flush();
    }
}
