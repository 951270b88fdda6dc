/*
 * Lists the devices an InputDeviceMonitor finds, starts motor 0 of each rumble-capable joystick
 * when a positive level is given, then runs the given number of frames. Each frame it processes
 * monitor events, reprints the device list if DevicesChanged fired, and reads every joystick
 * between Update and UpdateFinished. Values are printed only when they differ from a per-joystick
 * snapshot. After the last frame it stops vibration on each joystick and gives it one more Update,
 * before the using block disposes the monitor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rewired;

/// <summary>
/// The host's part: lists the devices, runs frames and prints the values that change.
/// Arguments: the number of frames (60 a second) and a rumble level for motor 0.
/// </summary>
internal static class Program {

    /// <summary>
    /// The last values printed for one joystick, sized from its element counts when it is first
    /// seen.
    /// </summary>
    private class Seen {
        public float[] Axes;
        public bool[] Buttons;
        public int[] Hats;
    }

    private static int Main(string[] args) {
        // int.Parse throws on a non-numeric argument; the default of 300 frames, each sleeping at
        // least 16 ms, runs about five seconds or more.
        int frames = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 300;
        // With the default of 0 no rumble is sent, because the loop below requires a level above
        // zero.
        float rumble = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 0f;
        // Keyed by the joystick object; nothing removes an entry, so a snapshot lives for the
        // whole run.
        Dictionary<GamepadDevice, Seen> seen = new Dictionary<GamepadDevice, Seen>();
        using (InputDeviceMonitor monitor = new InputDeviceMonitor()) {
            bool changed = false;
            // The handler only raises a flag; the frame loop checks it after ProcessEvents and
            // clears it before reprinting.
            monitor.DevicesChanged += () => changed = true;
            PrintDevices(monitor);
            foreach (GamepadDevice joystick in monitor.GetJoysticks()) {
                if (joystick.SupportsVibration && rumble > 0f) {
                    // Motor 0 at the given level; false leaves any other motors as they are.
                    joystick.SetVibration(0, rumble, false);
                    Console.WriteLine("rumble " + rumble.ToString(CultureInfo.InvariantCulture) + " on " + joystick.Name);
                }
            }
            for (int frame = 0; frame < frames; frame++) {
                monitor.ProcessEvents();
                if (changed) {
                    changed = false;
                    Console.WriteLine("devices changed");
                    PrintDevices(monitor);
                }
                // The list is fetched again every frame, so index j names a joystick by its
                // position in this frame's list and can point to a different device after a
                // change.
                List<GamepadDevice> joysticks = monitor.GetJoysticks();
                for (int j = 0; j < joysticks.Count; j++) {
                    // Values are read between Update and UpdateFinished, the per-frame bracket of
                    // the GamepadDevice interface.
                    joysticks[j].Update(UpdateLoopType.Update);
                    PrintChanges(j, joysticks[j], seen);
                    joysticks[j].UpdateFinished();
                }
                // About 60 frames a second; time spent reading and printing adds to each frame.
                System.Threading.Thread.Sleep(16);
            }
            foreach (GamepadDevice joystick in monitor.GetJoysticks()) {
                joystick.StopVibration();
                joystick.Update(UpdateLoopType.Update);
            }
        }
        Console.WriteLine("done");
        return 0;
    }

    private static void PrintDevices(InputDeviceMonitor monitor) {
        InputDevice[] devices = monitor.GetDevices();
        Console.WriteLine(devices.Length + " device(s)");
        foreach (InputDevice device in devices) {
            // x4 pads ids to four lowercase hex digits, so 0x45e prints as 045e.
            Console.WriteLine("  " + device.Name + " | manufacturer: " + device.ManufacturerName +
                " | product: " + device.ProductName +
                " | " + device.VendorId.ToString("x4") + ":" + device.ProductId.ToString("x4") +
                (device.IsVirtual ? " | virtual" : "") + " | " + device.InstanceGuid);
        }
        List<GamepadDevice> joysticks = monitor.GetJoysticks();
        Console.WriteLine(joysticks.Count + " joystick(s)");
        for (int j = 0; j < joysticks.Count; j++) {
            GamepadDevice joystick = joysticks[j];
            Console.WriteLine("  joystick " + j + ": " + joystick.Name + " | " + joystick.AxisCount + " axes, " +
                joystick.ButtonCount + " buttons, " + joystick.HatCount + " hats | rumble: " +
                (joystick.SupportsVibration ? "yes" : "no"));
        }
    }

    private static void PrintChanges(int j, GamepadDevice joystick, Dictionary<GamepadDevice, Seen> seen) {
        Seen last;
        // The first sight of a joystick allocates its snapshot, with axes at 0 and buttons
        // released, so on that frame only non-zero axes and pressed buttons print.
        if (!seen.TryGetValue(joystick, out last)) {
            last = new Seen {
                Axes = new float[joystick.AxisCount],
                Buttons = new bool[joystick.ButtonCount],
                Hats = new int[joystick.HatCount]
            };
            // Hats start at -1, so any hat reading other than -1 prints on the first frame.
            for (int i = 0; i < last.Hats.Length; i++) {
                last.Hats[i] = -1;
            }
            seen.Add(joystick, last);
        }
        for (int i = 0; i < last.Axes.Length; i++) {
            float value = joystick.GetAxisValue(i);
            // Exact float comparison: any change, however small, prints a line.
            if (value != last.Axes[i]) {
                last.Axes[i] = value;
                // Three decimals in invariant culture, so 0.5 prints as 0.500.
                Console.WriteLine("joystick " + j + " axis " + i + ": " + value.ToString("0.000", CultureInfo.InvariantCulture));
            }
        }
        for (int i = 0; i < last.Buttons.Length; i++) {
            bool value = joystick.GetButtonValue(i);
            if (value != last.Buttons[i]) {
                last.Buttons[i] = value;
                Console.WriteLine("joystick " + j + " button " + i + ": " + (value ? "pressed" : "released"));
            }
        }
        for (int i = 0; i < last.Hats.Length; i++) {
            int value = joystick.GetHatValue(i);
            if (value != last.Hats[i]) {
                last.Hats[i] = value;
                Console.WriteLine("joystick " + j + " hat " + i + ": " + value);
            }
        }
    }
}
