/*
 * Declares a minimal COM import of the browser's IWebBrowser2 interface, with ExecWB to run a
 * command by id. It also declares the execution-option enum that ExecWB takes and a delegate
 * shaped like a document-complete event handler. The GUID and DispId must match the registered
 * interface for calls to bind.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SHDocVw
{
    #region enum

    public enum OLECMDEXECOPT
    {
        OLECMDEXECOPT_DODEFAULT = 0,
        OLECMDEXECOPT_PROMPTUSER = 1,
        OLECMDEXECOPT_DONTPROMPTUSER = 2,
        OLECMDEXECOPT_SHOWHELP = 3
    }

    #endregion

    #region delegate

    [ComVisible(false)]
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In, MarshalAs(UnmanagedType.Struct)] ref object URL);

    #endregion

    [ComImport, TypeLibType((short)0x1050), Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E"), DefaultMember("Name")]
    public interface IWebBrowser2 : IWebBrowserApp, IWebBrowser
    {
        /// <summary>
        /// pvaIn and pvaOut are passed by reference as VARIANTs, so callers supply an object,
        /// possibly null, for each.
        /// </summary>
        [DispId(502)]
        void ExecWB([In] OLECMDID cmdID, [In] OLECMDEXECOPT cmdexecopt, [In, MarshalAs(UnmanagedType.Struct), Optional] ref object pvaIn, [In, MarshalAs(UnmanagedType.Struct), Out, Optional] ref object pvaOut);
    }
}
