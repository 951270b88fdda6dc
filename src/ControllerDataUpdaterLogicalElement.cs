/*
 * Input elements built on InputKeyBase: buttons keep their pressed state in a ButtonLoopSet for
 * each update loop, and sticks store X in rawValue and Y separately. Both set wasUpdated on the
 * first nonzero value and never clear it here. Stick updates are dropped for one second of
 * unscaled time after construction.
 */
using Rewired;

internal class UnboundButton : InputKeyBase {

	public UnboundButton() : base(0) {}

}

internal class ButtonInput : InputKeyBase {

	ButtonLoopSet loopStates;

	public bool IsPressed { get { return loopStates.Current.effectiveValue[0]; }}

	public ButtonInput(int keyCode, int initialValue) : base(keyCode) {
		this.loopStates = new ButtonLoopSet(ReInput.configVars.updateLoop, 1);
		SetButtonValue(initialValue, ReInput.realTime);
	}

	public void SetUpdateLoop(UpdateLoopType updateLoop) {
		this.loopStates.SetUpdateLoop(updateLoop);
	}

	public void ResetPressedFlag() {
		loopStates.Current.ClearWasTrueThisFrame();
	}

	public void SetButtonValue(int value, double time) {
		this.rawValue = value;
		if(!wasUpdated) {
			if(value > 0) wasUpdated = true;
		}
        // Any positive value counts as pressed, and zero or a negative value counts as released.
        loopStates.SetValue(0, value > 0, time);
	}

}

internal class StickInput : InputKeyBase {

	const float deadZone = 1.0f;

	public readonly int SecondKeyCode;

	int y;

	AxisInfo absInfoX;
	AxisInfo absInfoY;

	double startupEndTime;
	bool inStartupWindow;

	public int X { get { return rawValue; } }
	public int Y { get { return y; } }

	public void GetDebugStrings(out string xInfo, out string yInfo) {
		xInfo = " Value: " + rawValue + " " + absInfoX; 
		yInfo = " Value: " + y + " " + absInfoY; 
	}

	public int Angle {
		get {
			if(rawValue == 0 && y == 0) return -1;
			// Atan2(X, -Y) in degrees: X 1 with Y 0 gives 90, and X -1 gives -90, which is wrapped
			// to 270 below. The result is returned in hundredths of a degree, so 9000 and 27000.
			int angle = (int)(System.Math.Atan2(rawValue, y * -1f) * 180.0 / System.Math.PI);
			if(angle < 0) angle += 360;
			return angle * 100;
		}
	}

	public StickInput(int keyCodeX, int keyCodeY, InputInfo absInfoX, InputInfo absInfoY) : base(keyCodeX) {
		this.SecondKeyCode = keyCodeY;
		this.absInfoX = (AxisInfo)absInfoX;
		this.absInfoY = (AxisInfo)absInfoY;
		double time = ReInput.realTime;
		// These calls run before inStartupWindow is set, so the zero values are stored.
		SetAxisValue(0, 0, time);
		SetAxisValue(0, 1, time);
		startupEndTime = ReInput.time.unscaledTime + 1.0;
		inStartupWindow = true;
	}

	public void SetAxisValue(int value, int axis, double time) {
		if (inStartupWindow) {
			if (ReInput.time.unscaledTime > startupEndTime) {
				inStartupWindow = false;
			} else {
				return;
			}
		}

		if (axis == 0) {
			rawValue = value;
		} else {
			y = value;
		}

		if (!wasUpdated && value != 0) {
			wasUpdated = true;
		}
	}
}
