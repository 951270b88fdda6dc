using Rewired.Utils.Classes.Data;

/// <summary>
/// Native memory for one struct input_absinfo that EVIOCGABS fills; Refresh reads its value.
/// </summary>
internal class HidDeviceHandle {

    private readonly NativeBuffer buffer = new NativeBuffer(InputInfo.Size);

    public int Value { get; private set; }

    public void Refresh() {
        this.Value = System.Runtime.InteropServices.Marshal.ReadInt32((System.IntPtr)this.buffer);
    }

    public static explicit operator System.IntPtr(HidDeviceHandle handle) {
        return (System.IntPtr)handle.buffer;
    }

    public static explicit operator InputInfo(HidDeviceHandle handle) {
        return new InputInfo((System.IntPtr)handle.buffer);
    }
}
