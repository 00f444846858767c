/*
 * Wizard page with only a parameterless constructor delegating to PageBase.
 */
using System.Windows.Forms;using System.Diagnostics;
using CalibrationLibrary;



namespace CalibrationApplication
{
    public class p2_CalMethodSelection : PageBase
    {
        public p2_CalMethodSelection() : base()
        {
        }
    }
}
