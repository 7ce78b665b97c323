using System.Runtime.InteropServices;

namespace FlashView.App.Services;

/// <summary>Send a file to the Windows Recycle Bin with the standard shell undo path — i.e. the
/// file remains restorable via Explorer (so the user can undo) instead of being permanently
/// deleted.</summary>
public static class RecycleBin
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        /// <summary>
        /// The native flags field is 16 bits wide.
        /// </summary>
        public ushort fFlags;
        /// <summary>
        /// The native field is a 4-byte BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }

    private const int FO_DELETE = 3;
    private const int FOF_NOCONFIRMATION = 0x0010;
    private const int FOF_ALLOWUNDO = 0x0040; // send to the bin (recoverable)
    /// <summary>
    /// With no error dialogs, failure shows only in the return value.
    /// </summary>
    private const int FOF_NOERRORUI = 0x0400;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperation")]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    public static bool Send(string path) => SendMany(new[] { path });

    public static bool SendMany(IReadOnlyList<string> paths)
    {
        // An empty list succeeds without calling the shell.
        if (paths.Count == 0) return true;

        // pFrom is a double-NUL-terminated multi-string: each path NUL-separated, one final NUL.
        var from = string.Join('\0', paths) + "\0\0";
        // For paths a and b, pFrom is "a\0b\0\0".
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = from,
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI,
        };
        // A user abort also counts as failure. With several paths, false does not tell which ones
        // were recycled.
        return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted;
    }
}
