/*
 * Pairs a file name string with a guid string, both plain settable properties.
 */
namespace LormeVio.Models
{
    public class FileConnectDisconnect
    {
        public string file { get; set; }
        public string guid { get; set; }
    }
}
