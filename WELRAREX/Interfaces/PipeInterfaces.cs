/*
 * Declares two callback signatures: one takes a notification message and the other takes a list of
 * file reports.
 */
using WELRAREX.PipeModels;
using System.Collections.Generic;

namespace WELRAREX.Interfaces
{
    public delegate void AfterMessage(NotifyMessage msg);
    public delegate void FileReportEventHandler(List<FileReport> filesList);
}
