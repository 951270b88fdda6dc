// Stands in for the host library: the small types the back end names.
namespace Rewired {

    public struct PidVid {
        public readonly ushort productId;
        public readonly ushort vendorId;

        public PidVid(ushort productId, ushort vendorId) {
            this.productId = productId;
            this.vendorId = vendorId;
        }
    }

    public enum InputSource {
    }

    public class Controller {
        public class Extension {
        }
    }
}

namespace Rewired.HID.Drivers {

    public class HIDDeviceDriver {
    }
}
