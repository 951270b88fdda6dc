/// <summary>
/// The range and event timeout of a relative axis that reports positions.
/// </summary>
internal class HoldTiming {

    public readonly int aCQgZtcgryOqguFKPrBSavAwjxd;
    public readonly int ybTpmiGqxNzReMRwmlAtlLJXxRZ;
    public readonly int pqBBlNeSvPCjZODqYEavSvmABNjG;
    public readonly float CHXcbGbFEXeJHeoFMbAIqfEDcwA;

    public HoldTiming(int min, int max, int center, float timeout) {
        this.aCQgZtcgryOqguFKPrBSavAwjxd = min;
        this.ybTpmiGqxNzReMRwmlAtlLJXxRZ = max;
        this.pqBBlNeSvPCjZODqYEavSvmABNjG = center;
        this.CHXcbGbFEXeJHeoFMbAIqfEDcwA = timeout;
    }
}
