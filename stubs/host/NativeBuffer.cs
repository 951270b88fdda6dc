// Stands in for the host library: zeroed native memory, freed when collected.
using System;
using System.Runtime.InteropServices;

namespace Rewired.Utils.Classes.Data {

    public class NativeBuffer {

        private readonly IntPtr pointer;

        public readonly int Length;

        public NativeBuffer(int length) {
            this.Length = length;
            this.pointer = Marshal.AllocHGlobal(length);
            for (int i = 0; i < length; i++) {
                Marshal.WriteByte(this.pointer, i, 0);
            }
        }

        ~NativeBuffer() {
            Marshal.FreeHGlobal(this.pointer);
        }

        public byte this[int index] {
            get { return Marshal.ReadByte(this.pointer, index); }
            set { Marshal.WriteByte(this.pointer, index, value); }
        }

        public void Write(ushort value, int offset) {
            Marshal.WriteInt16(this.pointer, offset, (short)value);
        }

        public void Write(int value, int offset) {
            Marshal.WriteInt32(this.pointer, offset, value);
        }

        public static explicit operator IntPtr(NativeBuffer buffer) {
            return buffer.pointer;
        }
    }
}
