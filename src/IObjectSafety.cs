/*
 * Imports the COM IObjectSafety interface by its fixed GUID, so the viewer control can tell a host
 * which safety options each of its interfaces supports and accepts. PreserveSig keeps the int
 * results as raw HRESULTs instead of turning failures into exceptions.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LormeLin
{
    [ComImport]
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        [MethodImplAttribute(MethodImplOptions.PreserveSig)]
        int GetInterfaceSafetyOptions(
                  ref Guid riid,
                  [MarshalAs(UnmanagedType.U4)] ref int pdwSupportedOptions,
                  [MarshalAs(UnmanagedType.U4)] ref int pdwEnabledOptions);
        [MethodImplAttribute(MethodImplOptions.PreserveSig)]
        int SetInterfaceSafetyOptions(
                  ref Guid riid,
                  [MarshalAs(UnmanagedType.U4)] int dwOptionSetMask,
                  [MarshalAs(UnmanagedType.U4)] int dwEnabledOptions);
    }
}
