/// <summary>
/// Declares a single capability value, Native, equal to zero.
/// </summary>
internal enum ControllerCapabilities {
    Native = 0
}
