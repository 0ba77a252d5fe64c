/*
 * Minimal contract that exposes only a read-only Name string.
 */
namespace WELRAREX.Interfaces
{
    public interface IFileWatcherAtt
    {
        string Name { get; }
    }
}
