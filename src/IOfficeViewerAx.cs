/*
 * Declares the dual COM interface script uses to set the web file URL and name, then print or
 * email that file.
 */
using System;
using System.Runtime.InteropServices;

namespace LormeLin
{
    [Guid("9338C446-C500-4888-A60C-97AD7B842E24")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IOfficeViewerAx
    {
        [DispId(61)]
        void Print();
        [DispId(62)]
        void Email();
        [DispId(63)]
        bool IsOk();
        [DispId(65)]
        string WebFileUrl { get; set; }
        [DispId(66)]
        string WebFileName { get; set; }
    }
}
