/// <summary>
/// What the host calls on a joystick: its elements each frame, and its rumble.
/// </summary>
internal interface GamepadDevice : InputDevice {

    int AxisCount { get; }

    int ButtonCount { get; }

    int HatCount { get; }

    bool SupportsVibration { get; }

    void Update(Rewired.UpdateLoopType updateLoop);

    void UpdateFinished();

    float GetAxisValue(int index);

    bool GetButtonValue(int index);

    int GetHatValue(int index);

    void SetVibration(int motor, float level, bool stopOtherMotors);

    void StopVibration();
}
