/*
 * Wraps one HID joystick handle. ReadCapabilities queries which key, absolute and relative codes
 * the device reports and builds the button, axis and hat arrays from them. Initialize then indexes
 * those elements by code and sets up vibration buffers. Each Update gives every button the current
 * update loop, calls PollDevice, and sends any vibration levels queued since the last frame;
 * UpdateFinished then clears each button's pressed flag. Getters read elements by index and return
 * neutral values when the index is out of range.
 */
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;
using Rewired.HID;

internal partial class JoystickDevice : DeviceFilter, System.IDisposable,
    InputDevice, GamepadDevice {
    /// <summary>
    /// True only when ReadCapabilities read all three masks and found at least one element. When it
    /// is false, Initialize returns early and leaves the lookups and vibration buffers null.
    /// </summary>
    public bool IsValid {
        get {
            if (this.initialized && this.HasElements) {
                return true;
            }
            return false;
        }
    }
    public int AxisCount {
        get { return this.axisCount; }
    }

    public int ButtonCount {
        get { return this.buttonCount; }
    }

    public int HatCount {
        get { return this.hatCount; }
    }

    public int ForceFeedbackStatus {
        get { return this.forceFeedbackStatus; }
    }

    public CalibratedAxis[] Axes {
        get { return this.axes; }
    }

    public ButtonInput[] Buttons {
        get { return this.buttons; }
    }

    public StickInput[] Hats {
        get { return this.hats; }
    }

    /// <summary>
    /// Null unless ReadCapabilities found relative code 0 or 1 set.
    /// </summary>
    public UnboundButton DeviceState {    
        get { 
			return this.unboundButton;
		}
	}

    public override ControllerCapabilities Capabilities {
        get { return ControllerCapabilities.Native; }
    }

    #region Initialize

    /// <summary>
    /// Each instance takes the next value of a static counter, starting at 0, as its joystick id.
    /// SetJoystickId can replace it later.
    /// </summary>
    public JoystickDevice(DeviceIdentity deviceInfo) : base(deviceInfo) {
		this.joystickId = NextInstanceId;
    }
	
    #endregion

    #region Update

    /// <summary>
    /// absInfo and keyStateBuffer must exist before ReadCapabilities runs, because it reads into
    /// both. keyStateBuffer is 768 bytes; GetKeyState reads at most byte 95, for code 767.
    /// </summary>
    protected override void Initialize() {
        this.absInfo = new HidDeviceHandle();
        this.keyStateBuffer = new NativeBuffer(767 + 1);
        // Holds 32 report structs, and outputReportsSize is 32 times one struct's marshalled size.
        this.outputReports = new HidNativeApi.VibrationReport[MaxOutputReports];
        this.outputReportsSize = this.outputReports.Length * Marshal.SizeOf(
            typeof(HidNativeApi.VibrationReport));

        this.outputReportStructSize = Marshal.SizeOf(typeof(HidNativeApi.VibrationReport));
        this.ReadCapabilities();
        if (!this.IsValid) {
            return;
        }
        // Each lookup maps an element's device code to the element itself, so elements can be
        // found by code rather than by array index.
        if (this.axisCount > 0) {
            this.axisLookup = new System.Collections.Generic.Dictionary<int, CalibratedAxis>();
            for (int i = 0; i < this.axisCount; i++) {
                this.axisLookup.Add(this.axes[i].Code, this.axes[i]);
            }
        }
        if (this.buttonCount > 0) {
            this.buttonLookup = new System.Collections.Generic.Dictionary<int, ButtonInput>();
            for (int i = 0; i < this.buttonCount; i++) {
                this.buttonLookup.Add(this.buttons[i].Code, this.buttons[i]);
            }
        }
        if (this.hatCount > 0) {
            this.hatLookup = new System.Collections.Generic.Dictionary<int, StickInput>();
            for (int i = 0; i < this.hatCount; i++) {
                this.hatLookup.Add(this.hats[i].Code, this.hats[i]);
            }
        }
        // Vibration buffers exist only for a device that supports vibration. SetVibration and
        // SetMotorLevels check SupportsVibration before touching the report.
        if (this.SupportsVibration) {
            this.vibrationReport = new VibrationOutputReport();
            this.vibrationBuffer = new NativeBuffer(Marshal.SizeOf(
                typeof(HidNativeApi.VibrationReport)));
        }
    }

    /// <summary>
    /// The pending flag is cleared after sending, so several SetVibration calls within one frame
    /// produce a single send carrying the final levels.
    /// </summary>
    public override void Update(Rewired.UpdateLoopType updateLoop) {
        for (int i = 0; i < this.buttonCount; i++) {
            this.buttons[i].SetUpdateLoop(updateLoop);
        }
        this.PollDevice();
        if (this.IsVibrationPending) {
            this.SendVibration();
            this.IsVibrationPending = false;
        }
    }

    /// <summary>
    /// Runs after the frame's update and clears the pressed flag on every button.
    /// </summary>
    public override void UpdateFinished() {
        for (int i = 0; i < this.buttonCount; i++) {
            this.buttons[i].ResetPressedFlag();
        }
    }

    #endregion Update

    #region Vibration

    /// <summary>
    /// motor is the motor index: 0 sets the strong motor and 1 the weak one, and other values below
    /// VibrationMotorCount change nothing. When stopOtherMotors is true, both motors are zeroed
    /// first, so only the chosen motor keeps a level.
    /// </summary>
    public override void SetVibration(int motor, float level, bool stopOtherMotors) {
        ushort magnitude;
        if (motor < 0) {
            return;
        }
        if (motor >= this.VibrationMotorCount) {
            return;
        }
        if (!this.SupportsVibration) {
            return;
        }
        if (stopOtherMotors) {
            this.vibrationReport.WeakMagnitude = 0;
            this.vibrationReport.StrongMagnitude = 0;
        }
        // The level is clamped to 0..1 and scaled to 16 bits. For example, 0.5 gives 32767.5,
        // which the cast truncates to 32767; 1.5 clamps to 1 and gives 65535.
        magnitude = (ushort)(Rewired.Utils.MathTools.Clamp01(level) * 65535);
        switch (motor) {
        case 0:
            this.vibrationReport.StrongMagnitude = magnitude;
            break;
        case 1:
            this.vibrationReport.WeakMagnitude = magnitude;
            break;
        default: break;
        }
        // This only marks the report as pending; the device is written during the next Update.
        this.IsVibrationPending = true;
    }

    /// <summary>
    /// Note the argument order: the weak motor's level comes before the strong one's.
    /// </summary>
    public void SetMotorLevels(float weakLevel, float strongLevel) {
        if (!this.SupportsVibration) {
            return;
        }
        // Uses the same clamp-and-scale as SetVibration, so 0 gives 0 and 1 gives 65535.
        this.vibrationReport.StrongMagnitude = (ushort)(Rewired.Utils.MathTools.Clamp01(strongLevel) * 65535);
        this.vibrationReport.WeakMagnitude = (ushort)(Rewired.Utils.MathTools.Clamp01(weakLevel) * 65535);
        this.IsVibrationPending = true;
    }

    /// <summary>
    /// Zeroes both motor levels and queues a send; nothing reaches the device until the next
    /// Update.
    /// </summary>
    public override void StopVibration() {
        this.SetMotorLevels(0, 0);
    }

    /// <summary>
    /// While the device is unclaimed nothing is sent, but Update still clears IsVibrationPending.
    /// The levels stay in the report and go out with the next queued change.
    /// </summary>
    private void SendVibration() {
        if (!this.IsClaimed) {
            return;
        }
        // The report is uploaded before PlayEffect, which writes that report's EffectId into the
        // play event.
        this.UploadEffect(this.vibrationReport);
        this.PlayEffect(this.vibrationReport);
    }

    private void UploadEffect(ReportBuffer report) {
        if (report == null) {
            return;
        }
        HidApi.Ioctl(this.HandleIndex, HidNativeApi.GetUploadEffectRequest(), report);
    }

    private void PlayEffect(ReportBuffer report) {
        // Builds the event in vibrationBuffer starting at the type offset: a 16-bit type of 21,
        // then the effect id as a 16-bit value, then the value 1. The whole buffer is then written
        // to the device.
        int offset = ReportOffsets.InputEvent.Type;

        this.vibrationBuffer.Write((ushort)21, offset);
        offset = offset + 2;
        this.vibrationBuffer.Write((ushort)report.EffectId, offset);
        offset = offset + 2;

        this.vibrationBuffer.Write(1, offset);

        NativeBufferUtil.WriteToDevice(this.HandleIndex, this.vibrationBuffer, this.vibrationBuffer.Length);
    }

	#endregion Vibration
	
    #region Properties

    public int JoystickId {
        get { return this.joystickId; }
    }

    /// <summary>
    /// True as soon as any of the button, axis or hat counts is above zero.
    /// </summary>
    public bool HasElements {
        get {
            if (this.buttonCount > 0) return true;
            if (this.axisCount > 0) return true;
            if (this.hatCount > 0) return true;
            return false;
        }
    }

    public Rewired.InputSource SourceType {
        get { return (Rewired.InputSource)7; }
    }

    /// <summary>
    /// Once any element reports input, hasActiveInput latches to true and later reads return at
    /// once without scanning. Nothing in this class resets it.
    /// </summary>
    public bool HasAnyActiveInput {
        get {
            if (this.hasActiveInput) {
                return true;
            }
            for (int i = 0; i < this.axisCount; i++) {
                if (this.axes[i].HasInput) {
                    this.hasActiveInput = true;
                    return true;
                }
            }
            for (int i = 0; i < this.buttonCount; i++) {
                if (this.buttons[i].HasInput) {
                    this.hasActiveInput = true;
                    return true;
                }
            }
            for (int i = 0; i < this.hatCount; i++) {
                if (this.hats[i].HasInput) {
                    this.hasActiveInput = true;
                    return true;
                }
            }
            return false;
        }
    }
    #endregion Properties

    #region ControllerTemplates

    /// <summary>
    /// Overwrites the id taken from the static counter, with no check that the new id is unique.
    /// </summary>
    public void SetJoystickId(int id) {
        this.joystickId = id;
    }

    #endregion ControllerTemplates

    #region Elements

    /// <summary>
    /// An out-of-range index returns 0, the same value a caller could get from a real axis.
    /// </summary>
    public float GetAxisValue(int index) {
        if (index < 0 || index >= this.axisCount) return 0;
        return this.axes[index].CalibratedValue;
    }

    public int GetAxisRawValue(int index) {
        if (index < 0 || index >= this.axisCount) return 0;
        return this.axes[index].RawValue;
    }

    public bool GetButtonValue(int index) {
        if (index < 0 || index >= this.buttonCount) return false;
        return this.buttons[index].IsPressed;
    }

    public int GetHatValue(int index) {
        if (index < 0 || index >= this.hatCount) return -1;
        return this.hats[index].Angle;
    }

	#endregion Elements
	
	#region OtherHardwareInformation

    /// <summary>
    /// Sizes each capability mask from its highest code: key codes up to 767, absolute codes up to
    /// 63 and relative codes up to 15. HidBitUtil rounds each up to whole words.
    /// </summary>
    private void ReadCapabilities() {
        int keyWordCount = HidBitUtil.GetWordCount(767);
        int absWordCount = HidBitUtil.GetWordCount(63);
        int relWordCount = HidBitUtil.GetWordCount(15);
        int keyBitsSize = keyWordCount * HidBitUtil.WordSize;
        int absBitsSize = absWordCount * HidBitUtil.WordSize;
        int relBitsSize = relWordCount * HidBitUtil.WordSize;

        // These unmanaged masks are freed in the finally block, whether the ioctls fail or throw.
        System.IntPtr keyBits = Marshal.AllocHGlobal(keyBitsSize);
        System.IntPtr absBits = Marshal.AllocHGlobal(absBitsSize);
        System.IntPtr relBits = Marshal.AllocHGlobal(relBitsSize);

        System.Collections.Generic.List<CalibratedAxis> axisList = new System.Collections.Generic.List<CalibratedAxis>();
        System.Collections.Generic.List<ButtonInput> buttonList = new System.Collections.Generic.List<ButtonInput>();
        System.Collections.Generic.List<StickInput> hatList = new System.Collections.Generic.List<StickInput>();

        // Current key states are read once here, so each new button starts with the device's
        // present state.
        this.ReadKeyState(this.keyStateBuffer);
        try {
            // All three mask reads must succeed. If any fails, no elements are added and the
            // arrays below are built empty.
            if (HidApi.Ioctl(this.HandleIndex,
                HidNativeApi.GetEventBitsRequest(1, keyBitsSize),
                keyBits) >= 0) {
                if (HidApi.Ioctl(this.HandleIndex, HidNativeApi.GetEventBitsRequest(3, absBitsSize), absBits) >= 0
                    && HidApi.Ioctl(this.HandleIndex, HidNativeApi.GetEventBitsRequest(2, relBitsSize), relBits) >= 0) {
                    // Buttons are ordered by code range: 288 to 767 first, then 256 to 287, then 0
                    // to 255. Button index 0 is therefore the lowest set code at or above 288,
                    // when one exists.
                    for (int code = 288; code <= 767; code++) {
                        if (!HidBitUtil.IsBitSet(code, keyBits)) continue;
                        buttonList.Add(new ButtonInput(code, this.GetKeyState(code, this.keyStateBuffer)));
                    }
                    for (int code = 256; code < 288; code++) {
                        if (!HidBitUtil.IsBitSet(code, keyBits)) continue;
                        buttonList.Add(new ButtonInput(code, this.GetKeyState(code, this.keyStateBuffer)));
                    }
                    for (int code = 0; code < 256; code++) {
                        if (!HidBitUtil.IsBitSet(code, keyBits)) continue;
                        buttonList.Add(new ButtonInput(code, this.GetKeyState(code, this.keyStateBuffer)));
                    }
                    // Absolute axes run from code 0 to 46. On reaching 16, code is set to 23 and
                    // continue increments it to 24, so codes 16 to 23 are left for the hat pairs
                    // below. An axis is added only if its bit is set and its range read succeeds.
                    for (int code = FirstAxisCode; code <= LastAxisCode; code++) {
                        if (code == 16) {
                            code = 23;
                            continue;
                        }
                        if (!HidBitUtil.IsBitSet(code, absBits) || !this.ReadAbsInfo(code, this.absInfo)) {
                            continue;
                        }
                        axisList.Add(CalibratedAxis.CreateFromInfo(code, (InputInfo)this.absInfo));
                    }
                    // Each set relative code from 0 to 15 becomes an axis through CreateAxis,
                    // placed after all absolute axes.
                    for (int code = 0; code <= 15; code++) {
                        if (!HidBitUtil.IsBitSet(code, relBits)) continue;
                        axisList.Add(this.CreateAxis(code));
                    }
                    // Codes 16 to 23 are taken in pairs: 16/17, 18/19, 20/21 and 22/23. A pair
                    // becomes a hat if either bit is set and both range reads succeed. xInfo is
                    // built from absInfo before the second read reuses absInfo.
                    for (int code = 16; code <= 23; code += 2) {
                        if (!HidBitUtil.IsBitSet(code, absBits) && !HidBitUtil.IsBitSet(code + 1, absBits)) {
                            continue;
                        }
                        if (!this.ReadAbsInfo(code, this.absInfo)) continue;
                        InputInfo xInfo = new InputInfo((System.IntPtr)this.absInfo);
                        if (this.ReadAbsInfo(code + 1, this.absInfo)) {
                            hatList.Add(new StickInput(code, code + 1, xInfo, (InputInfo)this.absInfo));
                        }
                    }
                    // forceFeedbackStatus below is 1 exactly when this object was created.
                    if (HidBitUtil.IsBitSet(0, relBits) || HidBitUtil.IsBitSet(1, relBits)) {
                        this.unboundButton = new UnboundButton();
                    }
                    // Only set when all three capability masks were read. Otherwise the element
                    // arrays below end up empty and IsValid stays false.
                    this.initialized = true;
                }
            }
        } finally {
            if (absBits != System.IntPtr.Zero) {
                Marshal.FreeHGlobal(absBits);
            }
            if (relBits != System.IntPtr.Zero) {
                Marshal.FreeHGlobal(relBits);
            }
            if (keyBits != System.IntPtr.Zero) {
                Marshal.FreeHGlobal(keyBits);
            }
        }
        // Arrays and counts are assigned after the finally block, so failed mask reads leave them
        // empty rather than null.
        this.buttons = buttonList.ToArray();
        this.axes = axisList.ToArray();
        this.hats = hatList.ToArray();
        this.buttonCount = this.buttons.Length;
        this.axisCount = this.axes.Length;
        this.hatCount = this.hats.Length;
        this.forceFeedbackStatus = this.unboundButton == null ? 0 : 1;
    }

    /// <summary>
    /// Every value read in one pass is stamped with the same ReInput.realTime.
    /// </summary>
    private void UpdateElements() {
        double time = Rewired.ReInput.realTime;
        // Axes that are not absolute are not read here and keep their last state.
        for (int i = 0; i < this.axisCount; i++) {
            if (!this.axes[i].Calibration.IsAbsolute) {
                continue;
            }
            if (!this.ReadAbsInfo(this.axes[i].Code, this.absInfo)) {
                continue;
            }
            this.absInfo.Refresh();
            this.axes[i].UpdateState(this.absInfo
                .Value, time);
        }
        // A hat's first code feeds component 0 and SecondKeyCode feeds component 1. Each is
        // skipped on its own if its read fails.
        for (int i = 0; i < this.hatCount; i++) {
            if (this.ReadAbsInfo(this.hats[i].Code,
                 this.absInfo)) {
                this.absInfo.Refresh();
                this.hats[i].SetAxisValue(this.absInfo
                    .Value, 0, time);
            }
            if (!this.ReadAbsInfo(this.hats[i].SecondKeyCode,
                 this.absInfo)) {
                continue;
            }
            this.hats[i].SetAxisValue(this.absInfo
                .Value, 1, time);
        }
        // Key state is refreshed once for all buttons, and each button's bit is then looked up by
        // its code.
        this.ReadKeyState(this.keyStateBuffer);
        for (int i = 0; i < this.buttonCount; i++) {
            this.buttons[i].SetButtonValue(this.GetKeyState(this.buttons[i].Code, 
                this.keyStateBuffer), time);
        }
    }

    /// <summary>
    /// Returns true for a non-negative ioctl result. absInfo is refreshed even when the read fails,
    /// so callers must check the result before using its values.
    /// </summary>
    private bool ReadAbsInfo(int code, HidDeviceHandle absInfo) {
        int result = HidApi.Ioctl(this.HandleIndex, HidNativeApi.GetAbsInfoRequest(code), absInfo);
        absInfo.Refresh();
        return result >= 0;
    }

    /// <summary>
    /// Asks for as many key-state bytes as the buffer holds, and returns true on a non-negative
    /// ioctl result.
    /// </summary>
    private bool ReadKeyState(Rewired.Utils.Classes.Data.NativeBuffer state) {
        return HidApi.Ioctl(this.HandleIndex, HidNativeApi.GetKeyStateRequest(state.Length), state) >= 0;
    }

    /// <summary>
    /// A code sits in byte code / 8 at bit code % 8. For example, code 300 is byte 37, bit 4.
    /// </summary>
    private int GetKeyState(int code, Rewired.Utils.Classes.Data.NativeBuffer state) {
        int byteIndex = code / 8;
        int bit = code % 8;
        if ((state[byteIndex] & 1 << bit) > 0) {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// On devices that SpecialDevices lists, relative codes 0 to 15 get an axis built with
    /// HoldTiming from the device's min, max, centre and event timeout. All other cases get a
    /// simple axis.
    /// </summary>
    private CalibratedAxis CreateAxis(int code) {
        if (SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)this.VendorId, (ushort)this.ProductId, null) && code >= 0 && code <= 15) {
            float timeout = SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)this.VendorId, (ushort)this.ProductId, null);
            int min, max, center;
            SpecialDevices.GetRelativeAxisRanges((ushort)this.VendorId, (ushort)this.ProductId, out min, out max, out center);
            return CalibratedAxis.CreateWithTiming(code, new HoldTiming(min, max, center, timeout));
        }
        return CalibratedAxis.CreateSimple(code);
    }

    #endregion OtherHardwareInformation

    /// <summary>
    /// The finalizer path passes false for disposing.
    /// </summary>
    ~JoystickDevice() {
        this.Dispose(false);
    }

    /// <summary>
    /// The disposed flag makes repeated calls return before reaching base.Dispose a second time.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (this.disposed) {
            return;
        }
        base.Dispose(disposing);
        this.disposed = true;
    }

    /// <summary>
    /// Both strings stay null when the index is outside the hat range.
    /// </summary>
    public void GetHatDebugData(int index, out string xInfo, out string yInfo) { xInfo = null; yInfo = null;
        if (index < 0 || index >= this.hatCount) return;
        this.hats[index].GetDebugStrings(out xInfo, out yInfo);
    }
    /// <summary>
    /// Whether a device is supported depends only on SpecialDevices, given the vendor and product
    /// pair.
    /// </summary>
    public static bool IsSupportedDevice(ushort vendorId, ushort productId) {
        return SpecialDevices.IsSupportedSpecialDevice(vendorId, productId, null);
    }

	#region Private Fields

	private    bool    initialized;
	
    #endregion Private Fields

    #region Instanced Fields

	private    int    joystickId;

    private int buttonCount;
    private int axisCount;
    private int hatCount;
    private int forceFeedbackStatus;
    private CalibratedAxis[] axes;
    private ButtonInput[] buttons;
    private StickInput[] hats;
    private UnboundButton unboundButton;

    private System.Collections.Generic.Dictionary<int, CalibratedAxis> axisLookup;
    private System.Collections.Generic.Dictionary<int, ButtonInput> buttonLookup;
    private System.Collections.Generic.Dictionary<int, StickInput> hatLookup;
    /// <summary>
    /// Latched by HasAnyActiveInput; see that property.
    /// </summary>
    private bool hasActiveInput;
    /// <summary>
    /// One reusable buffer serves every range read, so its contents always belong to the most
    /// recent ReadAbsInfo call.
    /// </summary>
    private HidDeviceHandle absInfo;
    private NativeBuffer keyStateBuffer;
    private HidNativeApi.VibrationReport[] outputReports;
    private int outputReportsSize;
    private int outputReportStructSize;
    /// <summary>
    /// This buffer and vibrationReport stay null unless SupportsVibration was true during
    /// Initialize.
    /// </summary>
    private NativeBuffer vibrationBuffer;
    private VibrationOutputReport vibrationReport;
    private static int instanceCounter = 0;
    private bool disposed;

	// Constants
    private const int MaxOutputReports    =    32;
    private const int FirstAxisCode    =    0;
    private const int LastAxisCode    =    46;

    #endregion Instanced Fields

    /// <summary>
    /// Post-increment means the first instance gets 0, the next gets 1, and so on. The counter is
    /// static and never reset in this class.
    /// </summary>
    private static int NextInstanceId {
        get { return JoystickDevice.instanceCounter++; }
    }
}
