/*
 * Declares the dual COM interface that script uses to start asynchronous print and email jobs from
 * a URL, cancel the current action, and read string results and a version. Scripts bind by these
 * DispId values, so each id must stay fixed.
 */
using System.Runtime.InteropServices;
using SHDocVw;
using System;
using System.Windows.Forms;
using AxDSOFramer;
using System.Security.Permissions;

namespace LormeLin
{
    [Guid("0F633BAC-6205-4066-9BA4-F6F55680E866")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDocumentProcessAx
    {


        [DispId(1)]
        string GetLocalPrints();
        [DispId(2)]
        string GetPaperSizes();
        [DispId(5)]
        void EmailAsync(string fileUrl, string fileName, string mailClientSettings);
        [DispId(6)]
        void PrintAsync(string fileUrl, string fileName);
        [DispId(7)]
        void CancelAction();
        [DispId(9)]
        string Version { get; }
        [DispId(10)]
        void EmailBatchAsync(string docUrl, string fileNames, string fileTypes, string mailClientSettings);
    }

}
