/*
 * Defines a page deriving from PageBase with only an empty constructor.
 */
using System.Windows.Forms;
using CalibrationLibrary;
using USBPowerSensorLibrary;

namespace CalibrationApplication
{
    public class p5_Calibration : CalibrationLibrary.PageBase
    {
        public p5_Calibration()
        {
        }
    }
}
