/*
 * Declares the dispatch-only event interface that a host implements to receive download progress,
 * mail-client opening, printing, per-page printing, error and debug notifications. Because the
 * interface is IDispatch-only, each event reaches the host by its DispId rather than by member
 * order. The ids, not the order of declaration, must stay fixed.
 */
using System.Runtime.InteropServices;
using SHDocVw;
using System;
using System.Windows.Forms;
using AxDSOFramer;
using System.Security.Permissions;

namespace LormeLin
{
    [Guid("C21B1A6F-BC2B-477A-89A0-48ABEB6CE0BD")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDocumentProcessAxEvents
    {
        [DispId(24)]
        void OnFileDownloadStarted(string fileName);
        [DispId(25)]
        void OnFileDownloadFinished(string fileName);
        [DispId(26)]
        void OnFileDownloadProgressChanged(string fileName, long bytesReceived, long totalBytesToReceive,
                                                   int progressPercentage);
        [DispId(27)]
        void OnEmailClientOpenStarted();
        [DispId(28)]
        void OnEmailClientOpenFinished();
        [DispId(29)]
        void OnPrintStarted(string fileName);
        [DispId(30)]
        void OnPrintFinished(string fileName);
        [DispId(32)]
        void OnPagePrint(string fileName, int pageIndex, int pageCount);
        [DispId(31)]
        void OnError(string errorCode, string errMessage);
        [DispId(35)]
        void OnDebug(string message);
    }
}
