/*
 * Keeps a list of joystick-like input devices on Linux up to date using libudev. The constructor
 * creates a udev context, opens a netlink monitor for the "input" subsystem, scans existing
 * devices once and starts a background thread. That thread polls the monitor's descriptor every
 * PollIntervalMs and queues each received udev event under a lock on pendingEvents. The owner
 * calls ProcessEvents, which drains that queue and, if anything arrived, rescans all devices and
 * raises DevicesChanged on the caller's thread. The devices list doubles as its own lock, and
 * readers get copies.
 */
using System;
using System.Collections.Generic;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
class InputDeviceMonitor : IDisposable {

	private const int PollIntervalMs = 250;
	/// <summary>
	/// HasJoystickProperty reads this udev property and counts a device as a joystick only if the
	/// value parses as an integer greater than zero.
	/// </summary>
	private const string JoystickPropertyKey = "ID_INPUT_JOYSTICK";
	private System.Threading.Thread monitorThread;
	private volatile bool stopRequested = false;
	private volatile System.IntPtr udevHandle;
	private volatile int monitorFd;
	private volatile IntPtr monitorHandle;
	/// <summary>
	/// Written by the monitor thread and moved out by ProcessEvents, both under a lock on this
	/// queue; processingEvents is then drained outside the lock.
	/// </summary>
	private volatile Queue<DeviceEvent> pendingEvents;
	private volatile Queue<DeviceEvent> processingEvents;
	private volatile List<InputDevice> devices = new List<InputDevice>();
	/// <summary>
	/// Native buffers for select, allocated in SetupMonitor and reused on every poll.
	/// </summary>
	private NativeBuffer readFdSet;
	private NativeBuffer selectTimeout;
	private bool disposed = false;

	public event Action DevicesChanged;

	public InputDeviceMonitor() {
		pendingEvents = new Queue<DeviceEvent>();
		processingEvents = new Queue<DeviceEvent>();
		
		try {
			udevHandle = NativeMethods.udev_new();
			// On failure the constructor returns early: no monitor or thread is created, devices
			// stays empty and ProcessEvents finds nothing to do.
			if (udevHandle == IntPtr.Zero) {
				return;
			}
		} catch (Exception ex) {
			throw ex;
		}
		// Receiving is enabled before the first scan, so a device that appears during the scan
		// still leaves a queued event and triggers a later rescan.
		SetupMonitor(udevHandle);
		EnumerateDevices(udevHandle);
		
		monitorThread = new System.Threading.Thread(ThreadFunc);
		monitorThread.Start();
		
		while (!monitorThread.IsAlive);
	}
	/// <summary>
	/// Events are only counted, not inspected: three queued add or remove events still give one
	/// full rescan and one DevicesChanged call.
	/// </summary>
	public void ProcessEvents() {
		lock (pendingEvents) {
			while (pendingEvents.Count > 0) {
				processingEvents.Enqueue(pendingEvents.Dequeue());
			}
		}
		bool received = false;
		while (processingEvents.Count > 0) {
			processingEvents.Dequeue();
			received = true;
		}
		if (received) {
			PerformEnumeration();
		}
	}
	public InputDevice[] GetDevices() {
		InputDevice[] list;
		lock (devices) {
			list = devices.ToArray();
		}
		return list;
	}
	/// <summary>
	/// Returns a new list holding only the GamepadDevice entries, filled while the devices lock is
	/// held.
	/// </summary>
	public System.Collections.Generic.List<GamepadDevice> GetJoysticks() {
		List<GamepadDevice> list = new List<GamepadDevice>();
		lock (devices) {
			for (var i = 0; i < devices.Count; i++) {
				if (devices[i] is GamepadDevice)
					list.Add((GamepadDevice)devices[i]);
			}
		}
		return list;
	}
	private void SetupMonitor(IntPtr udev) {
		readFdSet = Posix.CreateFdSet();
		selectTimeout = new NativeBuffer(PosixTypes.Timeval.Size);

		monitorHandle = NativeMethods.udev_monitor_new_from_netlink(udev, "udev");
		NativeMethods.udev_monitor_filter_add_match_subsystem_devtype(monitorHandle, "input", null);
		NativeMethods.udev_monitor_enable_receiving(monitorHandle);
		monitorFd = NativeMethods.udev_monitor_get_fd(monitorHandle);
	}
	private void EnumerateDevices(IntPtr udev) {
		IgnoredDevices.Initialize();
		IntPtr enumerate = IntPtr.Zero;
		List<DeviceIdentity> list = new List<DeviceIdentity>();
		
		try {

			enumerate = NativeMethods.udev_enumerate_new(udev);
			NativeMethods.udev_enumerate_add_match_subsystem(enumerate, "input");
			// Only "event*" nodes are scanned; the joystick check is made on their parent node.
			NativeMethods.udev_enumerate_add_match_sysname(enumerate, "event*");
			NativeMethods.udev_enumerate_scan_devices(enumerate);
			for (IntPtr entry = NativeMethods.udev_enumerate_get_list_entry(enumerate); entry != IntPtr.Zero; entry = NativeMethods.udev_list_entry_get_next(entry)) {
				string name = (string)NativeMethods.udev_list_entry_get_name(entry);
				IntPtr device = NativeMethods.udev_device_new_from_syspath(udev, name);
				if (device == IntPtr.Zero) {
					continue;
				}
				IntPtr parent = NativeMethods.udev_device_get_parent(device);
				if (parent != IntPtr.Zero && NativeMethods.udev_device_get_sysname(parent).ToString().StartsWith("input") && IsJoystick(parent)) {
					DeviceIdentity udevDevice = new DeviceIdentity();
					IntPtr bluetooth = NativeMethods.udev_device_get_parent_with_subsystem_devtype(device, "bluetooth", "link");
					udevDevice.IsVirtual = bluetooth != IntPtr.Zero;
					udevDevice.ParentDevNode = (string)NativeMethods.udev_device_get_devnode(parent);
					udevDevice.Description = StringTools.SanitizeDeviceString((string)NativeMethods.udev_device_get_sysattr_value(parent, "name"));
					try {
						// Ids are parsed as hex, so "045e" gives 0x045E = 1118. A missing or
						// malformed value throws, the exception is swallowed and the field keeps
						// its previous value.
						udevDevice.VendorId = Convert.ToInt32((string)NativeMethods.udev_device_get_sysattr_value(parent, "id/vendor"), 16);
					} catch {
					}
					try {
						udevDevice.ProductId = Convert.ToInt32((string)NativeMethods.udev_device_get_sysattr_value(parent, "id/product"), 16);
					} catch {
					}
					// The ids are cast to ushort for the ignore check, so only their low 16 bits
					// are compared.
					if (!IgnoredDevices.IsIgnored((ushort)udevDevice.VendorId, (ushort)udevDevice.ProductId)) {
						// The identity is added before its remaining fields are set; the list
						// holds the same object, so later assignments still apply to it.
						list.Add(udevDevice);
						udevDevice.BusType = (string)NativeMethods.udev_device_get_sysattr_value(parent, "id/bustype");
						udevDevice.Version = (string)NativeMethods.udev_device_get_sysattr_value(parent, "id/version");
						// For Bluetooth devices the address comes from the link ancestor and
						// Product reuses the sanitized name; USB devices take manufacturer,
						// product and serial from their usb_device ancestor.
						if (udevDevice.IsVirtual) {
							udevDevice.BluetoothAddress = (string)NativeMethods.udev_device_get_sysattr_value(bluetooth, "address");
							udevDevice.Product = udevDevice.Description;
						} else {
							IntPtr usb = NativeMethods.udev_device_get_parent_with_subsystem_devtype(device, "usb", "usb_device");
							if (usb != IntPtr.Zero) {
								udevDevice.Manufacturer = StringTools.SanitizeDeviceString((string)NativeMethods.udev_device_get_sysattr_value(usb, "manufacturer"));
								udevDevice.Product = StringTools.SanitizeDeviceString((string)NativeMethods.udev_device_get_sysattr_value(usb, "product"));
								udevDevice.Serial = StringTools.SanitizeDeviceString((string)NativeMethods.udev_device_get_sysattr_value(usb, "serial"));
							} else {
								udevDevice.Product = udevDevice.Description;
							}
						}
						udevDevice.Names.Rel = (string)NativeMethods.udev_device_get_sysattr_value(parent, "capabilities/rel");
						udevDevice.Names.Snd = (string)NativeMethods.udev_device_get_sysattr_value(parent, "capabilities/snd");
						udevDevice.Names.Sw = (string)NativeMethods.udev_device_get_sysattr_value(parent, "capabilities/sw");
						udevDevice.Names.Led = (string)NativeMethods.udev_device_get_sysattr_value(parent, "capabilities/led");
						udevDevice.Names.Msc = (string)NativeMethods.udev_device_get_sysattr_value(parent, "capabilities/msc");
						udevDevice.Names.Abs = (string)NativeMethods.udev_device_get_sysattr_value(parent, "capabilities/abs");
						udevDevice.Names.Ev = (string)NativeMethods.udev_device_get_sysattr_value(parent, "capabilities/ev");
						udevDevice.Names.Ff = (string)NativeMethods.udev_device_get_sysattr_value(parent, "capabilities/ff");
						udevDevice.Names.Key = (string)NativeMethods.udev_device_get_sysattr_value(parent, "capabilities/key");
						udevDevice.DevNode = (string)NativeMethods.udev_device_get_devnode(device);
						udevDevice.SysName = (string)NativeMethods.udev_device_get_sysname(device);
						udevDevice.Driver = (string)NativeMethods.udev_device_get_driver(device);
						udevDevice.DevPath = (string)NativeMethods.udev_device_get_devpath(device);
						// DeviceKey is set to the same devpath as DevPath.
						udevDevice.DeviceKey = (string)NativeMethods.udev_device_get_devpath(device);
						udevDevice.SysPath = (string)NativeMethods.udev_device_get_syspath(device);
						udevDevice.IsInitialized = NativeMethods.udev_device_get_is_initialized(device) == 1;
						udevDevice.InitializeIds();
					}
				}
				// In libudev, handles from the get_parent calls belong to the child device, so
				// only the child is unreferenced here.
				NativeMethods.udev_device_unref(device);
			}
		} catch {
		} finally {
			if (enumerate != IntPtr.Zero) {
				NativeMethods.udev_enumerate_unref(enumerate);
			}
		}
		UpdateDevices(list);
	}
	/// <summary>
	/// Matches scanned identities against current devices. A DeviceFilter that matches an identity
	/// is reused; otherwise a new JoystickDevice is built and dropped if invalid. With current
	/// devices [A, B] and a scan that finds A and a new C, the result is [A, C] and B is disposed.
	/// Entries are kept in scan order.
	/// </summary>
	private void UpdateDevices(List<DeviceIdentity> list) {
		List<InputDevice> kept = new List<InputDevice>();
		lock (devices) {
			for (int i = 0; i < list.Count; i++) {
				DeviceIdentity udevDevice = list[i];
				if (udevDevice == null) {
					continue;
				}
				
				// Only entries that are DeviceFilter can match. Any other entry is not carried
				// over and is disposed below.
				var existing = GetMatchingDevice(devices, udevDevice);
				if (existing != null) {
					kept.Add(existing);
					continue;
				}

				var joystick = new JoystickDevice(udevDevice);
				if (!joystick.IsValid) {
					joystick.Dispose();
					continue;
				}
				kept.Add(joystick);
			}
			// Entries that were not kept are disposed and dropped from the list here.
			for (int j = 0; j < devices.Count; j++) {
				if (!kept.Contains(devices[j])) {
					devices[j].Dispose();
				}
			}
			devices.Clear();
			for (int j = 0; j < kept.Count; j++) {
				devices.Add(kept[j]);
			}
		}
	}
	private void PerformEnumeration() {
		EnumerateDevices(udevHandle);
		if (DevicesChanged != null) {
			DevicesChanged();
		}
	}
	/// <summary>
	/// Returns the first match in list order, or null if either argument is null.
	/// </summary>
	private DeviceFilter GetMatchingDevice(List<InputDevice> devices, DeviceIdentity device) {
		if (devices == null || device == null) {
			return null;
		}
		for (int i = 0; i < devices.Count; i++) {
			DeviceFilter filter = devices[i] as DeviceFilter;
			if (filter != null && filter.Matches(device)) {
				return filter;
			}
		}
		return null;
	}
	/// <summary>
	/// Checks run in this order: the udev property, then a "js&lt;i&gt;/dev" attribute for i from 0
	/// to 31, then whether JoystickDevice supports the hex vendor and product ids. Ids that fail to
	/// parse give false.
	/// </summary>
	private static bool IsJoystick(IntPtr dev) {
		if (!HasJoystickProperty(dev)) {
			for (int i = 0; i < 32; i++) {
				string text = (string)NativeMethods.udev_device_get_sysattr_value(dev, "js" + i + "/dev");
				if (!string.IsNullOrEmpty(text)) {
					return true;
				}
			}
			try {
				ushort vendorId = (ushort)Convert.ToInt32((string)NativeMethods.udev_device_get_sysattr_value(dev, "id/vendor"), 16);
				ushort productId = (ushort)Convert.ToInt32((string)NativeMethods.udev_device_get_sysattr_value(dev, "id/product"), 16);
				if (JoystickDevice.IsSupportedDevice(vendorId, productId)) {
					return true;
				}
			} catch {
				return false;
			}
			return false;
		}
		return true;
	}
	private static bool HasJoystickProperty(IntPtr dev) {
		string s = (string)NativeMethods.udev_device_get_property_value(dev, JoystickPropertyKey);
		if (string.IsNullOrEmpty(s)) {
			return false;
		}
		int result;
		if (!int.TryParse(s, out result)) {
			return false;
		}
		return result > 0;
	}
	private void ThreadFunc() {
		// The stop flag is checked once per pass, so stopping can take up to one poll plus the
		// sleep.
		while (!stopRequested) {
			ThreadRoutine(monitorFd, monitorHandle);
			System.Threading.Thread.Sleep(PollIntervalMs);
		}
	}
	private void ThreadRoutine(int fd, IntPtr monitor) {
		IntPtr device = IntPtr.Zero;
		lock (pendingEvents) {
			// The descriptor set is rebuilt on each pass because select overwrites it with the
			// ready descriptors.
			Posix.FdZero(readFdSet);
			Posix.FdSet(fd, readFdSet);
			// Reads devices while select reports the descriptor as readable. Each one becomes a
			// DeviceEvent of devpath, devtype, syspath and action. The queue lock is held for the
			// whole drain, so ProcessEvents waits until it ends.
			while (Posix.Select(fd + 1, (IntPtr)readFdSet, IntPtr.Zero, IntPtr.Zero, (IntPtr)selectTimeout) >= 0 && Posix.FdIsSet(fd, readFdSet)) {
				device = NativeMethods.udev_monitor_receive_device(monitor);
				if (device == IntPtr.Zero) {
					break;
				}
				DeviceEvent item = new DeviceEvent((string)NativeMethods.udev_device_get_devpath(device), (string)NativeMethods.udev_device_get_devtype(device), (string)NativeMethods.udev_device_get_syspath(device), (string)NativeMethods.udev_device_get_action(device));
				pendingEvents.Enqueue(item);
				NativeMethods.udev_device_unref(device);
			}
		}
	}
	/// <summary>
	/// Sets the stop flag; with wait set, it spins until the thread has exited.
	/// </summary>
	private void StopThread(bool wait) {
		if (monitorThread == null) {
			return;
		}
		stopRequested = true;
		if (wait) {
			while (monitorThread.IsAlive) {
			}
		}
	}

	public void Dispose() {
		ReleaseResources(true);
		GC.SuppressFinalize(this);
	}

	~InputDeviceMonitor() {
		ReleaseResources(false);
	}

	/// <summary>
	/// Devices are disposed only when disposing is true. Stopping the thread and releasing the
	/// native handles happen on both paths. The disposed flag makes any later call do nothing.
	/// </summary>
	protected virtual void ReleaseResources(bool disposing) {
		if (disposed) {
			return;
		}
		if (disposing) {
			for (int i = 0; i < devices.Count; i++) {
				if (devices[i] != null) {
					devices[i].Dispose();
				}
			}
			devices.Clear();
		}
		// The thread is stopped before the monitor and context are released, so it no longer calls
		// into them by then.
		StopThread(true);
		if (monitorHandle != IntPtr.Zero) {
			NativeMethods.udev_monitor_unref(monitorHandle);
		}
		if (udevHandle != IntPtr.Zero) {
			NativeMethods.udev_unref(udevHandle);
		}
		disposed = true;
	}
}
