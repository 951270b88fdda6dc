// Stands in for the host library: the utilities the back end calls.
namespace Rewired.Utils {

    public static class MathTools {

        public static float ValueInNewRange(float value, float oldMin, float oldMax, float newMin, float newMax) {
            return newMin + (value - oldMin) * (newMax - newMin) / (oldMax - oldMin);
        }

        public static float Clamp01(float value) {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }

    public static class MiscTools {

        /// <summary>
        /// The first 16 bytes of the SHA-1 of the UTF-8 text.
        /// </summary>
        public static System.Guid CreateGuidHashSHA1(string text) {
            using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create()) {
                byte[] hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
                byte[] bytes = new byte[16];
                System.Array.Copy(hash, bytes, 16);
                return new System.Guid(bytes);
            }
        }
    }

    public static class StringTools {

        /// <summary>
        /// Null stays null; control characters are dropped and the ends trimmed.
        /// </summary>
        public static string SanitizeDeviceString(string text) {
            if (text == null) {
                return null;
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder(text.Length);
            foreach (char c in text) {
                if (!char.IsControl(c)) {
                    builder.Append(c);
                }
            }
            return builder.ToString().Trim();
        }
    }

    public static class SystemInfo {
        public static bool is64Bit {
            get { return System.IntPtr.Size == 8; }
        }
    }
}
