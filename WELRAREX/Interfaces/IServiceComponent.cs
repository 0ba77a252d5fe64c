/*
 * Lifecycle contract for a service part: Init, Start and Stop, each reporting success as a bool.
 */
namespace WELRAREX.Interfaces
{
    public interface IServiceComponent
    {
        bool Init();
        bool Start();
        bool Stop();
    }
}
