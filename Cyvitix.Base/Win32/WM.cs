using System.Net.Sockets;
using System.Windows;
using System.Windows.Interop;
using System.Security.Cryptography;

namespace Cyvitix.Base.Win32 
{
    /// <summary>
    /// Help wrapper around the Windows direct API constants
    /// </summary>
    public class WM {

        /// <summary>
        /// Device Make or Break Events -- devices being attached/detached
        /// including USB drives,  etc.
        /// </summary>
        public const int DEVICECHANGE = 0x0219;

        public const int DWMCOMPOSITIONCHANGED = 0x031E;
        public const int MOVE = 0x0003;
        public const int SIZING = 0x0214;
        /// <summary>
        /// Sent to ask which part of the window lies under the cursor, such as the caption, a
        /// border or the client area.
        /// </summary>
        public const int NCHITTEST = 0x0084; //132

        /// <summary>
        /// Sent before a resize or maximize so the window can set its size limits.
        /// </summary>
        public const int GETMINMAXINFO = 0x0024;

    }
}
