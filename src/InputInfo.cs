using System.Runtime.InteropServices;

/// <summary>
/// A copy of a native struct input_absinfo: value, minimum, maximum, fuzz, flat and resolution.
/// </summary>
internal class InputInfo {

    public const int Size = 6 * sizeof(int);

    public readonly int IzQrduFNChSQFSGdiXCkDWqliXr;
    public readonly int Min;
    public readonly int Max;
    public readonly int Fuzz;
    public readonly int Flat;
    public readonly int Resolution;

    public InputInfo(System.IntPtr absInfo) {
        this.IzQrduFNChSQFSGdiXCkDWqliXr = Marshal.ReadInt32(absInfo, 0);
        this.Min = Marshal.ReadInt32(absInfo, 4);
        this.Max = Marshal.ReadInt32(absInfo, 8);
        this.Fuzz = Marshal.ReadInt32(absInfo, 12);
        this.Flat = Marshal.ReadInt32(absInfo, 16);
        this.Resolution = Marshal.ReadInt32(absInfo, 20);
    }
}
