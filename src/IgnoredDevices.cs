using System.Collections.Generic;

/// <summary>
/// Keyboard and mouse receivers that report joystick capabilities but are not joysticks.
/// </summary>
internal static class IgnoredDevices {

    private static HashSet<int> ignored;

    public static void Initialize() {
        if (ignored != null) {
            return;
        }
        ignored = new HashSet<int> {
            0x045e0745, // Microsoft wireless desktop receiver
            0x046dc30a  // Logitech iTouch composite keyboard
        };
    }

    public static bool IsIgnored(ushort vendorId, ushort productId) {
        return ignored.Contains(vendorId << 16 | productId);
    }
}
