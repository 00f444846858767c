/*
 * Defines a page deriving from PageBase that adds nothing beyond an empty constructor.
 */
using System.Windows.Forms;
using CalibrationLibrary;
using USBPowerSensorLibrary;

namespace CalibrationApplication
{
    public class p4_InstrumentSetup : CalibrationLibrary.PageBase 
    {
        public p4_InstrumentSetup()
        {
        }
    }
}
