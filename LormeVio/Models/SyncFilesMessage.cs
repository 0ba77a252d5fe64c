/*
 * Carries a single request timestamp, stored as a 32-bit int.
 */
namespace LormeVio.Models
{
    public class SyncFilesMessage
    {
        public int RequestTimeStampUtc { get; set; }
    }
}
