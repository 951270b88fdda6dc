/*
 * Wraps one HID input device described by a DeviceIdentity: it exposes the identity's fields and
 * manages a native handle opened through HidApi. Construction checks the identity and opens the
 * device in the Unclaimed role. While that handle is open it reads the force-feedback capability
 * bits into the identity's shared settings, then tries to reopen the device as Secondary, falling
 * back to Unclaimed. The handle and role fields are the shared state that every claim, release and
 * attach check reads. Subclasses supply capabilities, per-frame updates and vibration, and
 * disposal releases the handle once.
 */
using System;
using Rewired;
using Rewired.HID.Drivers;
using Rewired.Utils.Classes.Data;

internal abstract class DeviceFilter : IDisposable, InputDevice {
    
    // Fields
    private const int FeatureBitCount = 127;
    
    private readonly DeviceIdentity info;
    
    /// <summary>
    /// A value of -1 means no open handle, and any non-negative value counts as open for HasHandle
    /// and IsAttached.
    /// </summary>
    private int handle = -1;
    
    /// <summary>
    /// The role is meaningful only while a handle is open, and TryRelease resets it to Unclaimed.
    /// </summary>
    private DeviceFilter.ControllerRole role;
    
    protected bool IsVibrationPending;
    
    /// <summary>
    /// Keeps Dispose and the finalizer from releasing more than once.
    /// </summary>
    private bool disposed;
    
    // Initializers

    public DeviceFilter(DeviceIdentity deviceInfo) {
        if (deviceInfo == null) {
            throw new System.ArgumentNullException("deviceInfo");
        }
        this.info = deviceInfo;
        // This runs inside the base constructor, so the subclass's Initialize executes before the
        // derived constructor body and sees its fields unassigned.
        this.InitializeDevice();
    }

    // Properties
    public DeviceIdentity Info {
        get {
            return this.info;
        }
    }

    public abstract ControllerCapabilities Capabilities {get;}

    public string DeviceName {
        get {
            return this.info.Description;
        }
    }

    public string ManufacturerName {
        get {
            return this.info.Manufacturer;
        }
    }

    public string ProductName {
        get {
            return this.info.Product;
        }
    }

    public int VendorId {
        get {
            return this.info.VendorId;
        }
    }

    public int ProductId {
        get {
            return this.info.ProductId;
        }
    }

    public PidVid VidPid {
        get {
            return this.info.HardwareIds;
        }
    }

    public System.Guid InstanceGuid {
        get {
            return this.info.DeviceGuid;
        }
    }

    public bool IsVirtual {
        get {
            return this.info.IsVirtual;
        }
    }

    public HIDDeviceDriver HidDriver {
        get {
            return null;
        }
    }

    public Controller.Extension ControllerExtension {
        get {
            return null;
        }
    }

    public bool SupportsVibration {
        get {
            return this.info.Settings.SupportsRumble;
        }
    }

    public int VibrationMotorCount {
        get {
            // The value follows the rumble flag that QueryCapabilities writes, so it reads 2 only
            // after that flag has been set.
            return !this.SupportsVibration ? 0 : 2;
        }
    }

    protected bool HasHandle {
        get {
            return this.handle >= 0;
        }
    }

    protected int HandleIndex {
        get {
            return this.handle;
        }
    }

    protected bool IsClaimed {
        get {
            // A handle that is open in the Unclaimed role does not count as claimed.
            return this.HasHandle && (this.role == DeviceFilter.ControllerRole.Secondary || this.role == DeviceFilter.ControllerRole.Primary);
        }
    }

    public string Name {
        get {
            return this.info.Description;
        }
    }
    
    // Methods
    protected abstract void Initialize();

    public abstract void Update(Rewired.UpdateLoopType updateLoop);

    public abstract void UpdateFinished();

    public void RefreshIdentity(InputDevice device) {
    }

    public abstract void SetVibration(int motor, float level, bool stopOtherMotors);

    public abstract void StopVibration();

    public void Acquire() {
    }

    public void Unacquire() {
    }

    public bool IsAttached() {
        return this.HasHandle;
    }

    /// <summary>
    /// A null identity gives false, and any other identity is compared by IsSameDevice.
    /// </summary>
    public bool Matches(DeviceIdentity identity) {
        if (identity == null) {
            return false;
        }
        return this.info.IsSameDevice(identity);
    }

    /// <summary>
    /// If the handle is already open in the same role, this returns true without reopening. If the
    /// role differs, the old handle is closed first, and a failed close keeps that handle and role
    /// and returns false.
    /// </summary>
    protected bool TryClaim(DeviceFilter.ControllerRole newRole) {
        if (this.HasHandle) {
            if (this.role == newRole) {
                return true;
            }
            if (!this.TryRelease()) {
                return false;
            }
        }
        this.handle = HidApi.Open(this.info.DevNode, this.GetOpenMode(newRole), 0);
        // On a failed open the negative result stays in handle, so HasHandle reads false and the
        // role keeps its last value.
        if (this.handle < 0) {
            return false;
        }
        HidApi.SetFlags(this.handle, 4, 4000);
        this.role = newRole;
        return true;
    }

    protected bool TryRelease() {
        if (!this.HasHandle) {
            return true;
        }
        // A failed close leaves both handle and role unchanged, so the device stays open in its
        // old role.
        if (HidApi.Close(this.handle) < 0) {
            return false;
        }
        this.handle = -1;
        this.role = DeviceFilter.ControllerRole.Unclaimed;
        return true;
    }

    private void InitializeDevice() {
        // If the first open fails, the method returns before Initialize, so the subclass is never
        // initialized.
        if (!this.TryClaim(DeviceFilter.ControllerRole.Unclaimed)) {
            return;
        }
        // The Secondary claim is tried only after capabilities were read. If that claim fails
        // because the open failed, the handle is already closed and gets reopened Unclaimed. If it
        // fails because the close failed, the fallback call returns true at once, since the role
        // is still Unclaimed.
        if (this.QueryCapabilities(this.info.Settings) && !this.TryClaim(DeviceFilter.ControllerRole.Secondary)) {
            this.TryClaim(DeviceFilter.ControllerRole.Unclaimed);
        }
        this.Initialize();
    }

    private bool QueryCapabilities(InputSettings settings) {
        long effectCount;
        if (!this.HasHandle) {
            return false;
        }
        // With 64 bits per long this gives 1 + 127 / 64 = 2 longs and 128 bits, a 16-byte buffer
        // that holds the force-feedback bits up to 127 on a 64-bit runtime.
        int longCount = 1 + (FeatureBitCount / HidBitUtil.BitsPerLong);
        int bitCount = longCount * HidBitUtil.BitsPerLong;
        NativeBuffer buffer = new NativeBuffer(longCount * (Rewired.Utils.SystemInfo.is64Bit ? 8 : 4));
        // When this call fails, the method returns false and the settings keep their earlier
        // values.
        if (HidApi.Ioctl(this.HandleIndex, HidNativeApi.GetEventBitsRequest(21, bitCount), buffer) < 0) {
            return false;
        }
        // These flags are written into the shared info.Settings object, which SupportsVibration
        // also reads.
        settings.SupportsSine = HidBitUtil.IsBitSet(90, (System.IntPtr)buffer);
        settings.SupportsConstant = HidBitUtil.IsBitSet(82, (System.IntPtr)buffer);
        settings.SupportsSquare = HidBitUtil.IsBitSet(88, (System.IntPtr)buffer);
        settings.SupportsTriangle = HidBitUtil.IsBitSet(89, (System.IntPtr)buffer);
        settings.SupportsSawUp = HidBitUtil.IsBitSet(91, (System.IntPtr)buffer);
        settings.SupportsSawDown = HidBitUtil.IsBitSet(92, (System.IntPtr)buffer);
        settings.SupportsFriction = HidBitUtil.IsBitSet(84, (System.IntPtr)buffer);
        settings.SupportsDamper = HidBitUtil.IsBitSet(85, (System.IntPtr)buffer);
        settings.SupportsInertia = HidBitUtil.IsBitSet(86, (System.IntPtr)buffer);
        settings.SupportsRamp = HidBitUtil.IsBitSet(87, (System.IntPtr)buffer);
        settings.SupportsSpring = HidBitUtil.IsBitSet(83, (System.IntPtr)buffer);
        settings.SupportsCustom = HidBitUtil.IsBitSet(93, (System.IntPtr)buffer);
        settings.SupportsGain = HidBitUtil.IsBitSet(96, (System.IntPtr)buffer);
        settings.SupportsAutocenter = HidBitUtil.IsBitSet(97, (System.IntPtr)buffer);
        settings.SupportsRumble = HidBitUtil.IsBitSet(80, (System.IntPtr)buffer);
        HidApi.Ioctl(this.HandleIndex, HidNativeApi.GetEffectCountRequest(), out effectCount);
        settings.MaxEffects = (int)effectCount;
        return true;
    }

    /// <summary>
    /// Unclaimed, and any other value, maps to mode 0.
    /// </summary>
    private int GetOpenMode(DeviceFilter.ControllerRole newRole) {
        switch (newRole) {
            case DeviceFilter.ControllerRole.Primary:
                return 1;
            case DeviceFilter.ControllerRole.Secondary:
                return 2;
        }
        return 0;
    }

    public void Dispose() {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    ~DeviceFilter() {
        this.Dispose(false);
    }

    /// <summary>
    /// The disposing flag does not change the behaviour, and disposed is set even when the close
    /// fails, so the release is not attempted again.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (this.disposed) {
            return;
        }
        this.TryRelease();
        this.disposed = true;
    }
    
    // Nested Types
    protected enum ControllerRole {
        Unclaimed = 0,
        Primary = 1,
        Secondary = 2,
    }
}
