using System;
using System.Runtime.InteropServices;

namespace Cyvitix.Base.Win32 
{
    /// <summary>
    /// Flags for MoveFileEx
    /// </summary>
    [Flags]
    public enum MoveFileFlags
    {
        MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004
    }

    /// <summary>
    /// Help wrapper around the Windows direct API functions
    /// </summary>
    public class Win32 {

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

    }
}
