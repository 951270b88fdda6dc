using System.Runtime.InteropServices;

/// <summary>
/// The evdev request codes of linux/input.h, built as _IOC(dir, 'E', nr, size).
/// </summary>
internal static class HidNativeApi {

    private const ulong IocWrite = 1;
    private const ulong IocRead = 2;

    private static ulong Ioc(ulong direction, int number, int size) {
        return direction << 30 | (uint)(size << 16 | 'E' << 8 | number);
    }

    /// <summary>
    /// EVIOCGBIT(type, length).
    /// </summary>
    public static ulong GetEventBitsRequest(int type, int length) {
        return Ioc(IocRead, 0x20 + type, length);
    }

    /// <summary>
    /// EVIOCGABS(axis).
    /// </summary>
    public static ulong GetAbsInfoRequest(int axis) {
        return Ioc(IocRead, 0x40 + axis, InputInfo.Size);
    }

    /// <summary>
    /// EVIOCGKEY(length).
    /// </summary>
    public static ulong GetKeyStateRequest(int length) {
        return Ioc(IocRead, 0x18, length);
    }

    /// <summary>
    /// EVIOCGEFFECTS.
    /// </summary>
    public static ulong GetEffectCountRequest() {
        return Ioc(IocRead, 0x84, sizeof(int));
    }

    /// <summary>
    /// EVIOCSFF.
    /// </summary>
    public static ulong GetUploadEffectRequest() {
        return Ioc(IocWrite, 0x80, Marshal.SizeOf(typeof(VibrationReport)));
    }

    /// <summary>
    /// struct ff_effect on a 64-bit system, with the FF_RUMBLE member of its union.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct VibrationReport {

        public const ushort Rumble = 0x50;

        [FieldOffset(0)] public ushort Type;
        [FieldOffset(2)] public short Id;
        [FieldOffset(16)] public ushort StrongMagnitude;
        [FieldOffset(18)] public ushort WeakMagnitude;
    }
}
