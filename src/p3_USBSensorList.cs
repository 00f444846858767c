/*
 * Shows a wizard page listing the ports that the power sensor driver reports and exposes the
 * chosen one through comPort. The list is filled once, when the page is built. All four wizard
 * buttons are enabled, so Next is available even with nothing selected, and comPort then returns
 * an empty string.
 */
using System.Drawing;
using System.Windows.Forms;
using CalibrationLibrary;
using USBPowerSensorLibrary;

namespace CalibrationApplication
{
    /// <summary>
    /// Wizard page that lists the USB power sensors the driver finds and lets the user pick one.
    /// </summary>
    public class p3_USBSensorList : PageBase
    {
        private USBPowerSensorDriver psDriver;
        private Label lblSensorList;
        private ListBox lstSensors;

        public p3_USBSensorList(WizardFormBase parent, USBPowerSensorDriver psDriverParent)
            : base(parent)
        {
            InitializeComponent();
            psDriver = psDriverParent;
            // The driver is asked for sensors only here, so sensors attached later appear only on
            // a newly built page.
            lstSensors.Items.AddRange(psDriver.USBPS_ListSensors());

            pb_PreviousButtonEnabled = true;
            pb_NextButtonEnabled = true;
            pb_CancelButtonEnabled = true;
            pb_HelpButtonEnabled = true;
        }

        /// <summary>
        /// Port of the selected sensor, or an empty string when none is selected.
        /// </summary>
        public string comPort
        {
            get { return (lstSensors.SelectedItem == null) ? "" : lstSensors.SelectedItem.ToString(); }
        }

        private void InitializeComponent()
        {
            this.lblSensorList = new Label();
            this.lstSensors = new ListBox();
            this.SuspendLayout();
            // 
            // lblSensorList
            // 
            this.lblSensorList.AutoSize = true;
            this.lblSensorList.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblSensorList.Location = new Point(26, 47);
            this.lblSensorList.Name = "lblSensorList";
            this.lblSensorList.Text = "Select the USB power sensor to use:";
            // 
            // lstSensors
            // 
            this.lstSensors.Location = new Point(30, 85);
            this.lstSensors.Name = "lstSensors";
            this.lstSensors.Size = new Size(300, 120);
            this.lstSensors.TabIndex = 0;
            // 
            // p3_USBSensorList
            // 
            this.Controls.Add(this.lblSensorList);
            this.Controls.Add(this.lstSensors);
            this.Name = "p3_USBSensorList";
            this.Size = new Size(500, 300);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
