using System.Windows.Forms;
using System.Xml.Serialization;
using CalibrationLibrary;

namespace CalibrationApplication
{
    /// <summary>
    /// Build state for verifying flat power settings.
    /// </summary>
    class p6_Verification
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public p6_Verification() { }
    }
}
