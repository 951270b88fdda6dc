/*
 * Keeps an fd_set as a 128-byte native buffer, one bit per descriptor, with descriptor fd at bit
 * fd % 8 of byte fd / 8. FdZero and FdSet prepare it, Select passes its pointer to libc, and
 * FdIsSet reads the result.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;

/// <summary>
/// libc select over an fd_set held in a native buffer.
/// </summary>
internal static class Posix {

    /// <summary>
    /// 1024 bits, covering descriptors 0 to 1023.
    /// </summary>
    private const int FdSetSize = 1024 / 8;

    public static NativeBuffer CreateFdSet() {
        return new NativeBuffer(FdSetSize);
    }

    public static void FdZero(NativeBuffer set) {
        for (int i = 0; i < set.Length; i++) {
            set[i] = 0;
        }
    }

    public static void FdSet(int fd, NativeBuffer set) {
        // Descriptor 10 sets bit 2 of byte 1.
        set[fd / 8] = (byte)(set[fd / 8] | 1 << fd % 8);
    }

    public static bool FdIsSet(int fd, NativeBuffer set) {
        return (set[fd / 8] & 1 << fd % 8) != 0;
    }

    [DllImport("libc", EntryPoint = "select")]
    public static extern int Select(int nfds, IntPtr readFds, IntPtr writeFds, IntPtr exceptFds, IntPtr timeout);
}

internal static class PosixTypes {

    public static class Timeval {

        /// <summary>
        /// Two native words, 16 bytes on a 64-bit system.
        /// </summary>
        public static readonly int Size = 2 * IntPtr.Size;
    }
}
