/*
 * Runs xUnit checks on the axis, hat, button and identity rules without opening a device. Axis and
 * hat inputs are built from InputInfo values written into a HidDeviceHandle's buffer. The
 * held-axis and hat tests sleep against the real clock, so together they take over a second.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Rewired;
using Xunit;

/// <summary>
/// The rules that need no device, through the first commit's classes.
/// </summary>
public class RuleTests {

    /// <summary>
    /// Writes value, min and max at offsets 0, 4 and 8 of the input_absinfo layout; fuzz, flat and
    /// resolution keep whatever the buffer holds, which is zero with the NativeBuffer in use here.
    /// </summary>
    private static InputInfo AbsInfo(int value, int min, int max) {
        HidDeviceHandle handle = new HidDeviceHandle();
        Marshal.WriteInt32((System.IntPtr)handle, 0, value);
        Marshal.WriteInt32((System.IntPtr)handle, 4, min);
        Marshal.WriteInt32((System.IntPtr)handle, 8, max);
        return (InputInfo)handle;
    }

    [Fact]
    public void AxisInfoZeroPointAndFallbackRange() {
        // The zero point is pinned for three ranges: full signed 16-bit gives 0, -100 to 100 gives
        // 1, and 0 to 255 gives 128.
        Assert.Equal(0, AxisInfo.Create(-32768, 32767, 0, 0, 0).Zero);
        Assert.Equal(1, AxisInfo.Create(-100, 100, 0, 0, 0).Zero);
        Assert.Equal(128, AxisInfo.Create(0, 255, 0, 0, 0).Zero);
        // A range with equal ends keeps min and max at 5 but puts the zero point at 0.
        AxisInfo empty = AxisInfo.Create(5, 5, 0, 0, 0);
        Assert.Equal(0, empty.Zero);
        Assert.Equal(5, empty.Min);
        Assert.Equal(5, empty.Max);
        Assert.False(AxisInfo.CreateUnset().IsAbsolute);
    }

    [Fact]
    public void CalibratedValueScalesAbsoluteAxesAndKeepsTheZeroPoint() {
        // On 0 to 255 the top value 255 maps to 1, the bottom value 0 to -1, and the zero point
        // 128 to 0.
        CalibratedAxis axis = CalibratedAxis.CreateFromInfo(0, AbsInfo(255, 0, 255));
        Assert.Equal(1f, axis.CalibratedValue);
        axis.UpdateState(0, ReInput.realTime);
        Assert.Equal(-1f, axis.CalibratedValue);
        axis.UpdateState(128, ReInput.realTime);
        Assert.Equal(0f, axis.CalibratedValue);
        Assert.True(axis.HasInput);
    }

    [Fact]
    public void RelativeAxesAddDeltasAndHeldAxesLapseToTheirCentre() {
        // Deltas accumulate unscaled: 3 then 4 read as 7.
        CalibratedAxis simple = CalibratedAxis.CreateSimple(8);
        simple.AddDelta(3, ReInput.realTime);
        simple.AddDelta(4, ReInput.realTime);
        Assert.Equal(7f, simple.CalibratedValue);

        // Range -350 to 350 with a 0.1 s timeout: 350 maps to 1 and -175 to -0.5.
        CalibratedAxis held = CalibratedAxis.CreateWithTiming(0, new HoldTiming(-350, 350, 0, 0.1f));
        held.UpdateState(350, ReInput.realTime);
        Assert.Equal(1f, held.CalibratedValue);
        held.UpdateState(-175, ReInput.realTime);
        Assert.Equal(-0.5f, held.CalibratedValue);
        // 200 ms exceeds the 0.1 s timeout, so both the calibrated and the raw value fall back to
        // the centre of 0.
        Thread.Sleep(200);
        Assert.Equal(0f, held.CalibratedValue);
        Assert.Equal(0, held.RawValue);
    }

    [Fact]
    public void HatAngleAfterTheStartUpWindow() {
        // Codes 16 and 17 are the evdev hat X and Y axes, each ranging -1 to 1.
        StickInput hat = new StickInput(16, 17, AbsInfo(0, -1, 1), AbsInfo(0, -1, 1));
        // Read as value then axis (0 for X, 1 for Y). Inside the start-up window a reading leaves
        // the angle at -1 and reports no input.
        hat.SetAxisValue(1, 0, ReInput.realTime);
        Assert.Equal(-1, hat.Angle);
        Assert.False(hat.HasInput);
        // 1.1 s outlasts the start-up window, so the same reading now gives 9000, that is 90
        // degrees for X = 1.
        Thread.Sleep(1100);
        hat.SetAxisValue(1, 0, ReInput.realTime);
        Assert.Equal(9000, hat.Angle);
        // X = 1 with Y = 1 gives 13500.
        hat.SetAxisValue(1, 1, ReInput.realTime);
        Assert.Equal(13500, hat.Angle);
        // Each axis keeps its last value: X = -1 with Y back at 0 gives 27000.
        hat.SetAxisValue(-1, 0, ReInput.realTime);
        hat.SetAxisValue(0, 1, ReInput.realTime);
        Assert.Equal(27000, hat.Angle);
        // X = 0 with Y = -1 gives 0, straight up.
        hat.SetAxisValue(0, 0, ReInput.realTime);
        hat.SetAxisValue(-1, 1, ReInput.realTime);
        Assert.Equal(0, hat.Angle);
        Assert.True(hat.HasInput);
    }

    [Fact]
    public void PressedFlagLastsUntilEachLoopFinishesItsFrame() {
        ButtonInput button = new ButtonInput(288, 0);
        button.SetUpdateLoop(UpdateLoopType.Update);
        // Press and release within one frame; the loop still sees a press until it resets its own
        // flag.
        button.SetButtonValue(1, ReInput.realTime);
        button.SetButtonValue(0, ReInput.realTime);
        Assert.True(button.IsPressed);
        button.ResetPressedFlag();
        Assert.False(button.IsPressed);
        // FixedUpdate keeps its own flag, so the same short press shows there after Update has
        // cleared it.
        button.SetUpdateLoop(UpdateLoopType.FixedUpdate);
        Assert.True(button.IsPressed);
        button.ResetPressedFlag();
        Assert.False(button.IsPressed);
        // A button still held after the reset keeps reading pressed.
        button.SetButtonValue(1, ReInput.realTime);
        button.ResetPressedFlag();
        Assert.True(button.IsPressed);
    }

    [Fact]
    public void SameDeviceAndStableGuid() {
        // Same key and ids with different names: same device and same guid, so the name does not
        // enter the guid.
        DeviceIdentity first = Identity("/devices/virtual/input/input3/event3", "Pad");
        DeviceIdentity second = Identity("/devices/virtual/input/input3/event3", "Other name");
        Assert.True(first.IsSameDevice(second));
        Assert.Equal(first.DeviceGuid, second.DeviceGuid);
        Assert.Equal(0x045e, first.HardwareIds.vendorId);
        Assert.Equal(0x028e, first.HardwareIds.productId);
        Assert.False(first.IsSameDevice(null));
        // A differing virtual flag alone makes two identities different devices.
        second.IsVirtual = true;
        Assert.False(first.IsSameDevice(second));
        // A different device key gives a different device and a different guid.
        DeviceIdentity moved = Identity("/devices/virtual/input/input4/event4", "Pad");
        Assert.False(first.IsSameDevice(moved));
        Assert.NotEqual(first.DeviceGuid, moved.DeviceGuid);
    }

    /// <summary>
    /// Fixes vendor, product id and product text, and uses the name for both Description and
    /// Manufacturer, so only the key and name vary between calls.
    /// </summary>
    private static DeviceIdentity Identity(string key, string name) {
        DeviceIdentity identity = new DeviceIdentity();
        identity.VendorId = 0x045e;
        identity.ProductId = 0x028e;
        identity.Product = "Controller";
        identity.Description = name;
        identity.Manufacturer = name;
        identity.DeviceKey = key;
        identity.InitializeIds();
        return identity;
    }
}
