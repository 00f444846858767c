/*
 * Runs a three-page calibration wizard: a welcome page, a USB sensor list page and a calibration
 * list page. On load it wires the wizard buttons, takes the DataFilter singleton, builds the page
 * chain, and gives the sensor and calibration pages the same power sensor driver. Each Next click
 * first saves the current page's data and then advances. The only value saved is the COM port from
 * the sensor list page, which the calibration page reads back through its retrieve delegate.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CalibrationLibrary;

using USBPowerSensorLibrary;


namespace CalibrationApplication
{
    public class Form1 : WizardFormBase
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Assigned from DataFilter.Instance during load and handed to the calibration page; it
        /// stays null until the form has loaded.
        /// </summary>
        private IMobius MobiusUSB;

        // USB power meter driver
        public  USBPowerSensorDriver psDriver = new USBPowerSensorDriver();

        //wizard pages declare
        private p1_Welcome p1_WelcomePage;
        private p3_USBSensorList p3_usbSensorListPage;
        private p5_Cal_List p5_CalibrationPage;

        //save data
        public List<string> actionItemTitleList = new List<string>();
        public List<string> subActionItemTitleList = new List<string>();
        public List<int> actionItemDurationList = new List<int>();
      
        /// <summary>
        /// Stays empty until Next is clicked on the sensor list page, because only SaveData copies
        /// the page's comPort into it.
        /// </summary>
        private string  USB_comPortNumber = "";

        public string ComPort
        {
            get { return USB_comPortNumber; }
        }

        /// <summary>
        /// Clears and drops the three lists and two of the page references before disposing
        /// designer components and the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.actionItemDurationList != null)
            {
                actionItemDurationList.Clear();
                actionItemDurationList = null;
            }
            if (this.subActionItemTitleList != null)
            {
                subActionItemTitleList.Clear();
                subActionItemTitleList = null;
            }
            if (this.actionItemTitleList != null)
            {
                actionItemTitleList.Clear();
                actionItemTitleList = null;
            }

            if (this.p1_WelcomePage != null) 
            {
                p1_WelcomePage  = null;
            }
            if (this.p3_usbSensorListPage != null)
            {
                p3_usbSensorListPage = null;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            ((System.ComponentModel.ISupportInitialize)(this.pbxCompanyLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // btnPrevious
            // 
            this.btnPrevious.Visible = false;
            // 
            // pbxCompanyLogo
            // 
            this.pbxCompanyLogo.Image = ((System.Drawing.Image)(resources.GetObject("pbxCompanyLogo.Image")));
            this.pbxCompanyLogo.Size = new System.Drawing.Size(185, 100);
            this.pbxCompanyLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            // 
            // btnHelp
            // 
            this.btnHelp.Visible = false;
            // 
            // pagePanel
            // 
            this.pagePanel.Size = new System.Drawing.Size(533, 439);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(722, 505);
            this.Name = "Form1";
            this.Text = "PXIe5630 Source Power Calibration Application Version 2.02";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pbxCompanyLogo)).EndInit();
            this.ResumeLayout(false);
        }

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The pages and the chain between them exist only after this handler runs, so every button
        /// handler depends on load having finished.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {            
            //call to set up event handlers for wizard buttons
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            this.btnPrevious.Click += new System.EventHandler(this.btnPrevious_Click);
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);

            #region ***Teststand calsses and filter

            MobiusUSB = DataFilter.Instance;

            #endregion

            #region ***Create pages and add them to route

            //create wizard pages and add in sequence
            p1_WelcomePage = new p1_Welcome(this, WizardPageType.first);
            p3_usbSensorListPage = new p3_USBSensorList(this, psDriver);
            p5_CalibrationPage = new p5_Cal_List(this, WizardPageType.last, MobiusUSB, psDriver);
                     
            p1_WelcomePage.AddNext(this.p3_usbSensorListPage);
            p3_usbSensorListPage.AddNext(this.p5_CalibrationPage);
           
            //set delegates to retrieve list info
            p5_CalibrationPage.retreiveListEvent += new CalibrationApplication.p5_Cal_List.RetreiveListDelegate(p5_CalibrationPage_retreiveListEvent);
            #endregion

            #region ***Start
            FlatPwrCalData initDataContent = new FlatPwrCalData();
            initDataContent = initDataContent.DeSerialize();

            #endregion
         
            // Must run last, because the welcome page it shows needs the chain built above for
            // Next to work.
            StartWizard();
        }

        //retrieve list info 
        private object p5_CalibrationPage_retreiveListEvent( RetreiveItem currentItem)
        {
            if (currentItem == RetreiveItem.comportNumber)
            {
                return USB_comPortNumber;
            }            
            else
            {
                return null;
            }
        }

        //Button clicks************
        #region Button Clicks

        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (wb_pageController.CurrentPage.Name == "p5_Cal_List")
            {
                    this.Close();
            }
            else
                this.Close();
        }

        private void btnPrevious_Click(object sender, EventArgs e)
        {
            wb_pageController.GoPrevious();
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            // On the last page Next closes the form. On other pages, saving runs before navigation
            // so the COM port is stored before the calibration page can ask for it.
            PageBase cwPageData = wb_pageController.CurrentPage;

            if (cwPageData.PageType == WizardPageType.last)
                this.Close();
            else
            {
                //save current data
                SaveData(cwPageData);

                // ModifierKeys must equal Control exactly, so Ctrl+Shift does not count; with Ctrl
                // held on the sensor list page, the target comes from GetNext(1) instead of the
                // default GetNext().
                if (ModifierKeys == Keys.Control && cwPageData == this.p3_usbSensorListPage)
                    wb_pageController.GoNext(cwPageData.GetNext(1));
                else
                    wb_pageController.GoNext(cwPageData.GetNext());
            }
            cwPageData = null;

        }

        private void btnHelp_Click(object sender, EventArgs e)
        {
        }
        #endregion

        private void StartWizard()
        {
            //call to display first page in wizard
            wb_pageController.GoNext(this.p1_WelcomePage);
        }

        /// <summary>
        /// Save Data on each page
        /// </summary>
        /// <param name="currentPageData"></param>
        public void SaveData(PageBase currentPageData)
        {
            // Only the sensor list page has anything to save; pages passed in for any other case
            // are ignored.
            if (currentPageData == this.p3_usbSensorListPage)
            {
                USB_comPortNumber = p3_usbSensorListPage.comPort;
            }
        }

    }
}
