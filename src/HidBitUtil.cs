using System.Runtime.InteropServices;

/// <summary>
/// Bits of a native unsigned long array, as the evdev bit maps are laid out.
/// </summary>
internal static class HidBitUtil {

    public static readonly int WordSize = System.IntPtr.Size;

    public static readonly int BitsPerLong = WordSize * 8;

    /// <summary>
    /// The number of longs that hold bits 0 to maxBit.
    /// </summary>
    public static int GetWordCount(int maxBit) {
        return maxBit / BitsPerLong + 1;
    }

    public static bool IsBitSet(int bit, System.IntPtr bits) {
        long word = Marshal.ReadIntPtr(bits, bit / BitsPerLong * WordSize).ToInt64();
        return (word >> bit % BitsPerLong & 1) != 0;
    }
}
