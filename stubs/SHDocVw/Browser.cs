// Stand-in for the SHDocVw interop (the IE web browser ActiveX control, Windows-only COM): the interface and constants
// the Website browser calls.
namespace SHDocVw
{
    public interface IWebBrowser2
    {
        object Document { get; }
        string LocationURL { get; }
    }

    public enum SecureLockIconConstants { secureLockIconUnsecure = 0, secureLockIconMixed = 1, secureLockIconSecureUnknownBits = 2, secureLockIconSecure40Bit = 3, secureLockIconSecure56Bit = 4, secureLockIconSecureFortezza = 5, secureLockIconSecure128Bit = 6 }

    public enum CommandStateChangeConstants { CSC_UPDATECOMMANDS = -1, CSC_NAVIGATEFORWARD = 1, CSC_NAVIGATEBACK = 2 }

    public enum RefreshConstants { REFRESH_NORMAL = 0, REFRESH_IFEXPIRED = 1, REFRESH_COMPLETELY = 3 }
}
