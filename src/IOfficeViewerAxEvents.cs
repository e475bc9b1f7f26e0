/*
 * Declares the dispatch event interface for the viewer control. COM connects each method to the
 * .NET event of the same name on the raising class, so names must match there. The DispIds stay
 * fixed for script.
 */
using System;
using System.Runtime.InteropServices;

namespace LormeLin
{
    [Guid("7A9B69DE-143A-4EB1-84B0-AE26AF1A5D25")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IOfficeViewerAxEvents
    {
        [DispId(83)]
        void FileDownloadStarted(string fileName);
         [DispId(85)]
        void FileDownloadFinished(string fileName);
         [DispId(86)]
        void FileDownloadProgressChanged(string fileName, long bytesReceived, long totalBytesToReceive,
                                                  int progressPercentage);
         [DispId(91)]
        void ControlLoaded();
         [DispId(92)]
         void Error(string errorCode, string errMessage);
    }
}
