using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;

/// <summary>
/// libc write and read of a device node through a native buffer.
/// </summary>
internal static class NativeBufferUtil {

    [DllImport("libc", EntryPoint = "write")]
    private static extern IntPtr Write(int fd, IntPtr buffer, IntPtr count);

    [DllImport("libc", EntryPoint = "read")]
    private static extern IntPtr Read(int fd, IntPtr buffer, IntPtr count);

    public static int WriteToDevice(int fd, NativeBuffer buffer, int length) {
        return (int)Write(fd, (IntPtr)buffer, (IntPtr)length);
    }

    /// <summary>
    /// The bytes read, or -1 when nothing is pending on the non-blocking node.
    /// </summary>
    public static int ReadFromDevice(int fd, NativeBuffer buffer, int length) {
        return (int)Read(fd, (IntPtr)buffer, (IntPtr)length);
    }
}
