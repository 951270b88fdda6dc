using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;

internal partial class JoystickDevice {

    /// <summary>
    /// Absolute axes, hats and buttons are read from the device's state. Relative axes change only
    /// through the EV_REL events queued on the node, which are drained here: a held axis takes the
    /// reported position, any other relative axis adds the reported delta.
    /// </summary>
    private void PollDevice() {
        this.UpdateElements();
        int typeOffset = ReportOffsets.InputEvent.Type;
        NativeBuffer record = new NativeBuffer(typeOffset + 8);
        System.IntPtr pointer = (System.IntPtr)record;
        while (NativeBufferUtil.ReadFromDevice(this.HandleIndex, record, record.Length) == record.Length) {
            CalibratedAxis axis;
            if (Marshal.ReadInt16(pointer, typeOffset) != 2 || this.axisLookup == null ||
                !this.axisLookup.TryGetValue(Marshal.ReadInt16(pointer, typeOffset + 2), out axis)) {
                continue;
            }
            int value = Marshal.ReadInt32(pointer, typeOffset + 4);
            if (axis.IsHeld) {
                axis.UpdateState(value, Rewired.ReInput.realTime);
            } else {
                axis.AddDelta(value, Rewired.ReInput.realTime);
            }
        }
    }
}
