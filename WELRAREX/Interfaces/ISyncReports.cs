/*
 * Holds a settable list of FileReport entries for synced files.
 */
using System.Collections.Generic;
using WELRAREX.PipeModels;


namespace WELRAREX.Interfaces
{
    public interface ISyncReports
    {
        List<FileReport> SyncedFilesReport { get; set; }
    }
}
