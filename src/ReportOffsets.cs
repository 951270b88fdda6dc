internal static class ReportOffsets {

    /// <summary>
    /// struct input_event: a struct timeval, then ushort type, ushort code and int value.
    /// </summary>
    public static class InputEvent {

        public static readonly int Type = PosixTypes.Timeval.Size;
    }
}
