/// <summary>
/// An effect uploaded to the device. EffectId is -1 until the kernel gives the effect an id.
/// </summary>
internal abstract class ReportBuffer {

    public short EffectId = -1;
}

/// <summary>
/// The FF_RUMBLE effect that JoystickDevice uploads and plays.
/// </summary>
internal class VibrationOutputReport : ReportBuffer {

    public ushort StrongMagnitude;

    public ushort WeakMagnitude;
}
