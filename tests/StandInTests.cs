using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rewired;
using Xunit;

/// <summary>
/// The jobs on the default pads of the device stand-in (stubs/evdev/run), through
/// InputDeviceMonitor and JoystickDevice as the example joins them.
/// </summary>
[Collection("stand-in")]
public class StandInTests {

    private static void Pad(params string[] args) {
        using (Process process = Process.Start("pad", args)) {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    private static string[] Log() {
        return File.ReadAllLines(Path.Combine(System.Environment.GetEnvironmentVariable("EVDEV_STANDIN"), "gamepad", "log"));
    }

    private static GamepadDevice Find(InputDeviceMonitor monitor, int vendorId) {
        // Single throws when no joystick or more than one joystick has the vendor id.
        return monitor.GetJoysticks().Single(joystick => joystick.VendorId == vendorId);
    }

    /// <summary>
    /// Runs one frame: UpdateFinished, then Update for the regular loop.
    /// </summary>
    private static void Frame(GamepadDevice joystick) {
        joystick.UpdateFinished();
        joystick.Update(UpdateLoopType.Update);
    }

    private static void ProcessUntilDevicesChanged(InputDeviceMonitor monitor) {
        bool changed = false;
        Action handler = () => changed = true;
        monitor.DevicesChanged += handler;
        // Polls for at most 100 rounds of 50 ms, about five seconds. The events are handled only
        // inside ProcessEvents, on this thread.
        for (int i = 0; i < 100 && !changed; i++) {
            Thread.Sleep(50);
            monitor.ProcessEvents();
        }
        // Unsubscribes before the assert so that a failing wait leaves no handler behind.
        monitor.DevicesChanged -= handler;
        Assert.True(changed);
    }

    /// <summary>
    /// "fd target" for each of this process's open event nodes.
    /// </summary>
    private static string[] OpenNodes() {
        // Reads the Linux /proc/self/fd links and keeps only those that point under /dev/input/.
        return new DirectoryInfo("/proc/self/fd").EnumerateFileSystemInfos()
            .Select(fd => fd.Name + " " + fd.LinkTarget).Where(fd => fd.Contains(" /dev/input/")).ToArray();
    }

    [Fact]
    public void FindsTheGamepadAndTheSpaceNavigatorButNotTheKeyboards() {
        using (InputDeviceMonitor monitor = new InputDeviceMonitor())
        using (InputDeviceMonitor second = new InputDeviceMonitor()) {
            Assert.Equal(2, monitor.GetDevices().Length);
            GamepadDevice pad = Find(monitor, 0x045e);
            Assert.Equal("Microsoft X-Box 360 pad", pad.Name);
            Assert.Equal("Microsoft", pad.ManufacturerName);
            Assert.Equal("Controller", pad.ProductName);
            Assert.Equal(0x028e, pad.ProductId);
            Assert.False(pad.IsVirtual);
            GamepadDevice navigator = Find(monitor, 0x046d);
            Assert.Equal("3Dconnexion SpaceNavigator", navigator.Name);
            Assert.Equal(0xc626, navigator.ProductId);
            // A second monitor must report the same InstanceGuid for the same pad.
            Assert.Equal(pad.InstanceGuid, Find(second, 0x045e).InstanceGuid);
            Assert.NotEqual(pad.InstanceGuid, navigator.InstanceGuid);
        }
    }

    [Fact]
    public void ReadsTheValuesThatThePadSets() {
        using (InputDeviceMonitor monitor = new InputDeviceMonitor()) {
            GamepadDevice pad = Find(monitor, 0x045e);
            GamepadDevice navigator = Find(monitor, 0x046d);
            Assert.Equal(new[] { 6, 12, 1 }, new[] { pad.AxisCount, pad.ButtonCount, pad.HatCount });
            Assert.Equal(new[] { 6, 2, 0 }, new[] { navigator.AxisCount, navigator.ButtonCount, navigator.HatCount });
            // The raw range maps to the ends of the axis range: -32768 to -1, 32767 to 1, and 0 to
            // 0.
            foreach ((string raw, float value) in new[] { ("-32768", -1f), ("32767", 1f), ("0", 0f) }) {
                Pad("axis", "gamepad", "0", raw);
                Frame(pad);
                Assert.Equal(value, pad.GetAxisValue(0));
            }
            // Key code 167 is expected on button 11 and must not show up on button 0.
            Pad("key", "gamepad", "167", "1");
            Frame(pad);
            Assert.True(pad.GetButtonValue(11));
            Assert.False(pad.GetButtonValue(0));
            Pad("key", "gamepad", "167", "0");
            Frame(pad);
            Assert.False(pad.GetButtonValue(11));

            Thread.Sleep(1100);
            Pad("axis", "gamepad", "16", "1");
            Frame(pad);
            Assert.Equal(9000, pad.GetHatValue(0));
            // Resets the hat without a frame, so no later test starts with it held.
            Pad("axis", "gamepad", "16", "0");

            Pad("rel", "spacenavigator", "2", "-350");
            Frame(navigator);
            // A relative motion of -350 reads as -1. After 300 ms with no new motion, the next
            // frame expects 0.
            Assert.Equal(-1f, navigator.GetAxisValue(2));
            Thread.Sleep(300);
            Frame(navigator);
            Assert.Equal(0f, navigator.GetAxisValue(2));
        }
    }

    [Fact]
    public void RumbleReachesThePadOnTheNextUpdate() {
        using (InputDeviceMonitor monitor = new InputDeviceMonitor()) {
            GamepadDevice pad = Find(monitor, 0x045e);
            Assert.True(pad.SupportsVibration);
            Assert.False(Find(monitor, 0x046d).SupportsVibration);
            int before = Log().Length;
            pad.SetVibration(0, 0.5f, false);
            // SetVibration alone writes nothing to the log; the effect is sent on the next Frame.
            Assert.Equal(before, Log().Length);
            Frame(pad);
            ((JoystickDevice)pad).SetMotorLevels(0.25f, 1f);
            // The expected log lists 65535 strong and 16383 weak for levels 0.25 and 1. It agrees
            // with level × 65535 rounded down, just as 0.5 gives 32767.
            Frame(pad);
            pad.StopVibration();
            Frame(pad);
            // The second frame after StopVibration must add no further log lines, because the log
            // must end with the three upload and play pairs.
            Frame(pad);
            Assert.Equal(new[] {
                "upload rumble strong 32767 weak 0", "play strong 32767 weak 0 value 1",
                "upload rumble strong 65535 weak 16383", "play strong 65535 weak 16383 value 1",
                "upload rumble strong 0 weak 0", "play strong 0 weak 0 value 1",
            }, Log().Skip(before));
        }
    }

    [Fact]
    public void PlugAndUnplugReachTheMonitorThreadAndKeepTheOtherInstances() {
        using (InputDeviceMonitor monitor = new InputDeviceMonitor()) {
            GamepadDevice pad = Find(monitor, 0x045e);
            // The .pad file path is relative to the test build output directory.
            Pad("plug", Path.Combine(AppContext.BaseDirectory, "../../../../stubs/evdev/bluetooth.pad"));
            try {
                ProcessUntilDevicesChanged(monitor);
                Assert.Equal(3, monitor.GetJoysticks().Count);
                GamepadDevice bluetooth = Find(monitor, 0x054c);
                Assert.True(bluetooth.IsVirtual);
                Assert.Equal("a4:15:66:0c:3e:21", ((DeviceFilter)bluetooth).Info.BluetoothAddress);
                // Plugging a device must keep the same instance for the pad that is already
                // present.
                Assert.Same(pad, Find(monitor, 0x045e));
            } finally {
                // The finally block unplugs the extra device even when an assert fails, so later
                // tests see the default two devices again.
                Pad("unplug", "bluetooth");
            }
            ProcessUntilDevicesChanged(monitor);
            Assert.DoesNotContain(monitor.GetJoysticks(), joystick => joystick.VendorId == 0x054c);
            Assert.Same(pad, Find(monitor, 0x045e));
        }
    }

    [Fact]
    public async Task DisposeEndsTheMonitorThreadAndReleasesEachNode() {
        string[] before = OpenNodes();
        InputDeviceMonitor monitor = new InputDeviceMonitor();
        string[] opened = OpenNodes().Except(before).ToArray();
        // The monitor opens exactly two new input nodes, one for each device it found.
        Assert.Equal(2, opened.Length);
        // Dispose waits for the monitor thread to end before it returns.
        await Task.Run(monitor.Dispose).WaitAsync(TimeSpan.FromSeconds(5));
        // None of the nodes the monitor opened is still open after Dispose returns.
        Assert.Empty(OpenNodes().Intersect(opened));
    }
}
