/// <summary>
/// Holds calibration for one input axis: either unset, with IsAbsolute false and all numbers zero,
/// or absolute, with range, fuzz, flat and resolution plus a derived Zero resting value.
/// </summary>
internal class AxisInfo {

    public readonly bool IsAbsolute;
    public readonly int Min;
    public readonly int Max;
    public int Fuzz;
    public int Flat;
    public readonly int Resolution;
    public readonly int Zero;

    public static AxisInfo Create(int min, int max, int fuzz, int flat, int resolution) {
        return new AxisInfo(min, max, fuzz, flat, resolution);
    }

    public static AxisInfo CreateUnset() {
        return new AxisInfo();
    }

    private AxisInfo() {
        this.IsAbsolute = false;
    }

    private AxisInfo(int min, int max, int fuzz, int flat, int resolution) {
        this.IsAbsolute = true;
        this.Min = min;
        this.Max = max;
        this.Fuzz = fuzz;
        this.Flat = flat;
        this.Resolution = resolution;
        // Only the local parameters change, so Min and Max keep the given values, and an empty or
        // inverted range computes Zero as 0.
        if(min >= max) {
            min = -32768;
            max = 32767;
        }
        if(min < 0 && max > 0) {
            Zero = max + 1 + min;
        } else if(min < max && max > 0) {
            Zero = (max + 1) / 2;
        } else {
            Zero = 0;
        }
    }

    public override string ToString() {
        return IsAbsolute ? 
        "isAbsolute: " + IsAbsolute +
        " Min: " + Min +
        " Max: " + Max +
        " Zero: " + Zero +
        " Fuzz: " + Fuzz +
        " Flat: " + Flat +
        " Res: " + Resolution
        : "isAbsolute: " + IsAbsolute;
    }

    public static implicit operator AxisInfo(InputInfo source) {
        // A null source maps to null; any other source yields an absolute axis.
        if(source == null) return null;
        return AxisInfo.Create(source.Min, source.Max, source.Fuzz, source.Flat, source.Resolution);
    }

}
