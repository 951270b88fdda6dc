using System.Collections.Generic;

/// <summary>
/// Joysticks that udev does not flag as joysticks and whose relative axes report positions: the
/// 3Dconnexion space mice. The kernel drops zero-valued relative events, so a position that no
/// event renews lapses back to the centre after the timeout.
/// </summary>
internal static class SpecialDevices {

    private const int AxisMin = -350;
    private const int AxisMax = 350;
    private const int AxisCenter = 0;
    private const float EventTimeout = 0.25f;

    private static readonly HashSet<int> spaceMice = new HashSet<int> {
        0x046dc603, 0x046dc605, 0x046dc606, 0x046dc621, 0x046dc623, 0x046dc625, 0x046dc626,
        0x046dc627, 0x046dc628, 0x046dc629, 0x046dc62b,
        0x256fc62e, 0x256fc62f, 0x256fc631, 0x256fc632, 0x256fc633, 0x256fc635, 0x256fc652
    };

    public static bool IsSupportedSpecialDevice(ushort vendorId, ushort productId, string name) {
        return spaceMice.Contains(vendorId << 16 | productId);
    }

    public static bool RequiresRelativeToAbsoluteAxisConversion(ushort vendorId, ushort productId, string name) {
        return IsSupportedSpecialDevice(vendorId, productId, name);
    }

    public static float GetRelativeToAbsoluteAxisEventTimeout(ushort vendorId, ushort productId, string name) {
        return EventTimeout;
    }

    public static void GetRelativeAxisRanges(ushort vendorId, ushort productId, out int min, out int max, out int center) {
        min = AxisMin;
        max = AxisMax;
        center = AxisCenter;
    }
}
