/// <summary>
/// One event of the udev monitor, kept as it was received.
/// </summary>
internal class DeviceEvent {

    public readonly string DevPath;
    public readonly string DevType;
    public readonly string SysPath;
    public readonly string Action;

    public DeviceEvent(string devPath, string devType, string sysPath, string action) {
        this.DevPath = devPath;
        this.DevType = devType;
        this.SysPath = sysPath;
        this.Action = action;
    }
}
