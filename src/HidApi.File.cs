/*
 * Declared as static externs of the partial HidApi class, so callers use HidApi.Open,
 * HidApi.SetFlags and HidApi.Close with raw descriptors and C flag values.
 */
using System.Runtime.InteropServices;

/// <summary>
/// libc open, fcntl and close.
/// </summary>
internal static partial class HidApi {

    [DllImport("libc", EntryPoint = "open")]
    public static extern int Open(string path, int flags, int mode);

    [DllImport("libc", EntryPoint = "fcntl")]
    public static extern int SetFlags(int fd, int cmd, int arg);

    [DllImport("libc", EntryPoint = "close")]
    public static extern int Close(int fd);
}
