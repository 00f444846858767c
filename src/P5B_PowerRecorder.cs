using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Binary;
using CalibrationLibrary;

namespace CalibrationApplication
{
    /// <summary>
    /// This build state provides an interface to collect power sensor readings based on user input.
    /// </summary>
    public class p5b_PowerRecorder : PageBase
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public p5b_PowerRecorder() 
        {
            
        }

    }
}
