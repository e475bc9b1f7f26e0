// Stand-in for the Microsoft Internet Controls interop (SHDocVw): the types that src/SHDocVw/IWebBrowser2.cs
// builds on and that are not declared there. See README.md.
namespace SHDocVw
{
    public interface IWebBrowser
    {
    }

    public interface IWebBrowserApp
    {
    }

    public enum OLECMDID
    {
        OLECMDID_PRINT = 6
    }
}
