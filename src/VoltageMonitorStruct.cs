/*
 * Nineteen 16-bit signed readings in declaration order, 38 bytes in all, laid out sequentially so
 * the block can be filled from or copied to raw bytes.
 */
using System.Runtime.InteropServices;

namespace CalibrationApplication
{
    [StructLayout(LayoutKind.Sequential)]
    public struct VoltageMonitorStruct
    {
        public short p3V3VNA;
        public short p2V5R;
        public short p12VNA;
        public short p22VNA;
        public short p5SW;
        public short p5VNA;
        public short P1VMon;
        public short P1IMon;
        public short VT1Mon;
        public short VT2Mon;
        public short BoardID;
        public short VicVMon;
        public short VicIMon;
        public short IntBiasVMon;
        public short IntBiasIMon;
        public short P2VMon;
        public short P2IMon;
        public short Spare;
        public short m5VNA;
    }
}
