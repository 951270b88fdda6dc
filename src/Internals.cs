/// <summary>
/// Holds per-code input state. InputKeyBase keeps the code, the last raw integer and a flag set
/// once a nonzero value arrives. CalibratedAxis takes values through UpdateState or AddDelta and
/// converts them on read. Absolute axes rescale from the AxisInfo range to -1..1 and read 0 at its
/// zero value. Other axes return the raw value unless held; a held axis with timing rescales by the
/// timing's bounds.
/// </summary>
internal abstract class InputKeyBase
{
    public readonly int Code;
	protected int rawValue;
	protected bool wasUpdated;

	public int RawValue
	{
		get
		{
			return rawValue;
		}
	}

	public bool HasInput
	{
		get
		{
			return wasUpdated;
		}
	}

	public InputKeyBase(int keyCode)
	{
        Code = keyCode;
    }
}

internal class CalibratedAxis : InputKeyBase
{
	public readonly AxisInfo Calibration;

	private readonly HoldTiming holdTiming;

	private bool isHeld;

	private double lastUpdateTime;

	public bool IsHeld
	{
		get
		{
			return this.isHeld;
		}
		set
		{
			this.isHeld = value;
		}
	}

	public float CalibratedValue
	{
		get
		{
			if (this.Calibration.IsAbsolute)
			{
				if (this.rawValue != this.Calibration.Zero)
				{
					return Rewired.Utils.MathTools.ValueInNewRange((float)this.rawValue, (float)this.Calibration.Min, (float)this.Calibration.Max, -1f, 1f);
				}
				return 0f;
			}
			else if (!this.isHeld)
			{
				return (float)this.rawValue;
			}
			int center = this.holdTiming != null ? this.holdTiming.pqBBlNeSvPCjZODqYEavSvmABNjG : 0;
			// Reading the value has a side effect: once the timeout passes with no update,
			// rawValue is overwritten with the center value.
			if (this.holdTiming != null && this.holdTiming.CHXcbGbFEXeJHeoFMbAIqfEDcwA > 0f && Rewired.ReInput.realTime > this.lastUpdateTime + this.holdTiming.CHXcbGbFEXeJHeoFMbAIqfEDcwA)
			{
				this.rawValue = center;
			}
			if (this.holdTiming != null)
			{
				return Rewired.Utils.MathTools.ValueInNewRange((float)this.rawValue, (float)this.holdTiming.aCQgZtcgryOqguFKPrBSavAwjxd, (float)this.holdTiming.ybTpmiGqxNzReMRwmlAtlLJXxRZ, -1f, 1f);
			}
			return (float)this.rawValue;
		}
	}

	private CalibratedAxis(int keyCode, HoldTiming timing = null) : base(keyCode)
	{
		this.Calibration = AxisInfo.CreateUnset();
		this.holdTiming = timing;
		// Seeds rawValue at 0 and stamps the time, so the hold timeout counts from construction.
		this.UpdateState(0, Rewired.ReInput.realTime);
	}

	private CalibratedAxis(int keyCode, InputInfo absInfo) : base(keyCode)
	{
		this.Calibration = (AxisInfo)absInfo;
		this.UpdateState(absInfo.IzQrduFNChSQFSGdiXCkDWqliXr, Rewired.ReInput.realTime);
	}

	public void UpdateState(int value, double time)
	{
		this.rawValue = value;
		this.lastUpdateTime = time;
		// HasInput latches: it turns true on the first nonzero value and nothing here clears it.
		if (!this.wasUpdated && value != 0)
		{
			this.wasUpdated = true;
		}
	}

	public void AddDelta(int delta, double time)
	{
		this.UpdateState(this.rawValue + delta, time);
	}

	public static CalibratedAxis CreateSimple(int keyCode)
	{
		return new CalibratedAxis(keyCode, (HoldTiming)null);
	}

	public static CalibratedAxis CreateWithTiming(int keyCode, HoldTiming timing)
	{
		CalibratedAxis axis = new CalibratedAxis(keyCode, timing);
		axis.isHeld = true;
		return axis;
	}

	public static CalibratedAxis CreateFromInfo(int keyCode, InputInfo info)
	{
		return new CalibratedAxis(keyCode, info);
	}
}
