using System.ComponentModel;
using System.Windows.Forms;
using CalibrationLibrary;

namespace CalibrationApplication
{
    public partial class p1_Welcome : PageBase
    {
        #region Constructor Code
        /// <summary>
        /// Designer constructor
        /// </summary>
        /// <param name="parent"></param>
        public p1_Welcome(WizardFormBase parent)
            : base(parent)
        {
            InitializeComponent();

            this.Init();
        }//p1_Welcome

        /// <summary>
        /// Constructor used by factory method
        /// </summary>
        /// <param name="parent"></param>
        public p1_Welcome(WizardFormBase parent, WizardPageType pageType)
            : base(parent, pageType)
        {
            InitializeComponent();

            this.Init();
        }//p1_Welcome
        #endregion

        /// <summary>
        /// Code used by both constructos
        /// </summary>
        private void Init()
        {
            // This overrides the designer's label text, so Init must run after InitializeComponent
            // in both constructors.
            lblWelcome.Text = "Welcome to the PXIe-5630 VNA Port Power\nCalibration Application.\n\nThis Application requires either a National Instruments\nor Rendalor USB RMS Power Sensor\n\nNOTE: Please make sure that sensor is connected before \n clicking Next.";

            //Default button states (before derrived class overrides)
            pb_PreviousButtonEnabled = false;
            pb_NextButtonEnabled = true;
            pb_CancelButtonEnabled = true;
            pb_HelpButtonEnabled = true;

            // Called after all four flags are set, so it sees this page's final button states.
            this.UpdateFormButtonStatus(this);

        }//Init
    }
}
