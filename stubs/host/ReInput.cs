// Stands in for the host library: its engine clock and configuration, as the back end reads them.
namespace Rewired {

    public enum UpdateLoopType {
        Update = 0,
        FixedUpdate = 1,
        OnGUI = 2
    }

    public static class ReInput {

        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public static readonly TimeSource time = new TimeSource();

        public static readonly ConfigVars configVars = new ConfigVars();

        /// <summary>
        /// Seconds since the program started.
        /// </summary>
        public static double realTime {
            get { return clock.Elapsed.TotalSeconds; }
        }

        public class TimeSource {
            public float unscaledTime {
                get { return (float)ReInput.realTime; }
            }
        }

        public class ConfigVars {
            public UpdateLoopType updateLoop = UpdateLoopType.Update;
        }
    }
}
