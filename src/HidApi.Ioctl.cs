using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;

/// <summary>
/// libc ioctl on an evdev node.
/// </summary>
internal static partial class HidApi {

    [DllImport("libc", EntryPoint = "ioctl")]
    public static extern int Ioctl(int fd, ulong request, IntPtr argument);

    [DllImport("libc", EntryPoint = "ioctl")]
    public static extern int Ioctl(int fd, ulong request, out long value);

    [DllImport("libc", EntryPoint = "ioctl")]
    private static extern int Ioctl(int fd, ulong request, ref HidNativeApi.VibrationReport effect);

    public static int Ioctl(int fd, ulong request, NativeBuffer buffer) {
        return Ioctl(fd, request, (IntPtr)buffer);
    }

    public static int Ioctl(int fd, ulong request, HidDeviceHandle handle) {
        return Ioctl(fd, request, (IntPtr)handle);
    }

    /// <summary>
    /// Passes the report as a struct ff_effect; the kernel writes the id of the uploaded effect
    /// back into it, and the report keeps that id for the next upload and for play.
    /// </summary>
    public static int Ioctl(int fd, ulong request, ReportBuffer report) {
        VibrationOutputReport rumble = (VibrationOutputReport)report;
        HidNativeApi.VibrationReport effect = new HidNativeApi.VibrationReport();
        effect.Type = HidNativeApi.VibrationReport.Rumble;
        effect.Id = report.EffectId;
        effect.StrongMagnitude = rumble.StrongMagnitude;
        effect.WeakMagnitude = rumble.WeakMagnitude;
        int result = Ioctl(fd, request, ref effect);
        if (result >= 0) {
            report.EffectId = effect.Id;
        }
        return result;
    }
}
