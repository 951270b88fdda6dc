/*
 * Binds the libudev calls in three groups: the udev context, a netlink monitor for hotplug events,
 * and device enumeration. Pointer results are handles that the caller releases with the matching
 * unref function; string results come back as UdevString. Enumeration runs new, add matches, scan,
 * then walks entries from get_list_entry through get_next until a zero pointer, each entry's name
 * being a syspath for udev_device_new_from_syspath. The monitor runs new_from_netlink, add a
 * subsystem filter, enable receiving, then get_fd to wait on and receive_device to read one event.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The libudev functions the monitor calls. Their string results belong to udev, so they come back
/// as a UdevString around the pointer and are copied on conversion, never freed here.
/// </summary>
internal static class NativeMethods {

    /// <summary>
    /// The exact versioned file name is loaded, so the system must provide libudev.so.1.
    /// </summary>
    private const string Library = "libudev.so.1";

    /// <summary>
    /// A single IntPtr field makes this struct blittable and pointer-sized, which lets it stand
    /// directly as an extern return type.
    /// </summary>
    public struct UdevString {

        // Set by the marshaller from the native return value.
#pragma warning disable 0649
        private readonly IntPtr pointer;
#pragma warning restore 0649

        public static explicit operator string(UdevString text) {
            // Copies the bytes up to the terminating NUL; a zero pointer, as libudev returns for a
            // missing value, gives null rather than an empty string.
            return text.pointer == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(text.pointer);
        }

        public override string ToString() {
            return (string)this;
        }
    }

    [DllImport(Library)] public static extern IntPtr udev_new();
    [DllImport(Library)] public static extern IntPtr udev_unref(IntPtr udev);

    [DllImport(Library)] public static extern IntPtr udev_monitor_new_from_netlink(IntPtr udev, string name);
    [DllImport(Library)] public static extern IntPtr udev_monitor_unref(IntPtr monitor);
    [DllImport(Library)] public static extern int udev_monitor_filter_add_match_subsystem_devtype(IntPtr monitor, string subsystem, string devtype);
    [DllImport(Library)] public static extern int udev_monitor_enable_receiving(IntPtr monitor);
    [DllImport(Library)] public static extern int udev_monitor_get_fd(IntPtr monitor);
    /// <summary>
    /// Returns a device reference to release with udev_device_unref; its UdevString results point
    /// into that device, which is why they are copied before it goes.
    /// </summary>
    [DllImport(Library)] public static extern IntPtr udev_monitor_receive_device(IntPtr monitor);

    [DllImport(Library)] public static extern IntPtr udev_enumerate_new(IntPtr udev);
    [DllImport(Library)] public static extern IntPtr udev_enumerate_unref(IntPtr enumerate);
    [DllImport(Library)] public static extern int udev_enumerate_add_match_subsystem(IntPtr enumerate, string subsystem);
    [DllImport(Library)] public static extern int udev_enumerate_add_match_sysname(IntPtr enumerate, string sysname);
    [DllImport(Library)] public static extern int udev_enumerate_scan_devices(IntPtr enumerate);
    [DllImport(Library)] public static extern IntPtr udev_enumerate_get_list_entry(IntPtr enumerate);
    [DllImport(Library)] public static extern IntPtr udev_list_entry_get_next(IntPtr entry);
    [DllImport(Library)] public static extern UdevString udev_list_entry_get_name(IntPtr entry);

    [DllImport(Library)] public static extern IntPtr udev_device_new_from_syspath(IntPtr udev, string syspath);
    [DllImport(Library)] public static extern IntPtr udev_device_unref(IntPtr device);
    [DllImport(Library)] public static extern IntPtr udev_device_get_parent(IntPtr device);
    [DllImport(Library)] public static extern IntPtr udev_device_get_parent_with_subsystem_devtype(IntPtr device, string subsystem, string devtype);
    /// <summary>
    /// A C boolean: nonzero means udev has finished processing the device.
    /// </summary>
    [DllImport(Library)] public static extern int udev_device_get_is_initialized(IntPtr device);
    [DllImport(Library)] public static extern UdevString udev_device_get_sysname(IntPtr device);
    [DllImport(Library)] public static extern UdevString udev_device_get_devnode(IntPtr device);
    [DllImport(Library)] public static extern UdevString udev_device_get_devpath(IntPtr device);
    [DllImport(Library)] public static extern UdevString udev_device_get_syspath(IntPtr device);
    [DllImport(Library)] public static extern UdevString udev_device_get_devtype(IntPtr device);
    [DllImport(Library)] public static extern UdevString udev_device_get_driver(IntPtr device);
    [DllImport(Library)] public static extern UdevString udev_device_get_action(IntPtr device);
    [DllImport(Library)] public static extern UdevString udev_device_get_sysattr_value(IntPtr device, string sysattr);
    /// <summary>
    /// Properties and sysattrs are separate lookups; either gives a zero pointer, and so null, when
    /// the key is absent.
    /// </summary>
    [DllImport(Library)] public static extern UdevString udev_device_get_property_value(IntPtr device, string key);
}
