/*
 * Service control: start or update with a ConfigSettings, each returning a bool, and CloseApp with
 * no result.
 */
using WELRAREX.Models;

namespace WELRAREX.Interfaces
{
    public interface IServiceControlAPI
    {
        bool DoStart(ConfigSettings configSettings);
        bool UpdateConfig(ConfigSettings configSettings);

        void CloseApp();
    }
}
