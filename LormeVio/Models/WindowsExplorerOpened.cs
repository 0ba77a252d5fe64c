/*
 * Wraps one directory path string as its only property.
 */
namespace LormeVio.Models
{
    public class WindowsExplorerOpened
    {
        public string Directory { get; set; }
    }
}
