using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalibrationLibrary
{
    /// <summary>
    /// Wizard window: the company logo at the top left, the page panel beside it and the
    /// Help, Previous, Next and Cancel buttons below.
    /// </summary>
    public class WizardFormBase : Form
    {
        #region Globals
        protected Button btnPrevious;
        protected Button btnNext;
        protected Button btnCancel;
        protected Button btnHelp;
        protected PictureBox pbxCompanyLogo;
        protected Panel pagePanel;

        /// <summary>
        /// Shows the pages in the page panel and keeps the way back.
        /// </summary>
        protected WizardPageController wb_pageController;
        #endregion Globals

        public WizardFormBase()
        {
            this.btnPrevious = new Button();
            this.btnNext = new Button();
            this.btnCancel = new Button();
            this.btnHelp = new Button();
            this.pbxCompanyLogo = new PictureBox();
            this.pagePanel = new Panel();
            this.SuspendLayout();

            this.pbxCompanyLogo.Location = new Point(0, 0);
            this.pbxCompanyLogo.Name = "pbxCompanyLogo";
            this.pbxCompanyLogo.TabStop = false;

            this.pagePanel.Location = new Point(189, 0);
            this.pagePanel.Name = "pagePanel";

            InitializeButton(this.btnHelp, "btnHelp", "Help", 10);
            InitializeButton(this.btnPrevious, "btnPrevious", "< Previous", 465);
            InitializeButton(this.btnNext, "btnNext", "Next >", 550);
            InitializeButton(this.btnCancel, "btnCancel", "Cancel", 635);

            this.Controls.Add(this.pbxCompanyLogo);
            this.Controls.Add(this.pagePanel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.ResumeLayout(false);

            wb_pageController = new WizardPageController(this);
        }

        private void InitializeButton(Button button, string name, string text, int x)
        {
            button.Location = new Point(x, 460);
            button.Name = name;
            button.Size = new Size(75, 25);
            button.Text = text;
            this.Controls.Add(button);
        }

        /// <summary>
        /// Shows a page in the page panel.
        /// </summary>
        internal void ShowPage(PageBase page)
        {
            pagePanel.Controls.Clear();
            page.Location = new Point(0, 0);
            pagePanel.Controls.Add(page);
            SetButtonStatus(page);
        }

        /// <summary>
        /// Sets the buttons from a page's flags. On the last page Next reads Finish.
        /// </summary>
        internal void SetButtonStatus(PageBase page)
        {
            btnPrevious.Enabled = page.pb_PreviousButtonEnabled;
            btnNext.Enabled = page.pb_NextButtonEnabled;
            btnCancel.Enabled = page.pb_CancelButtonEnabled;
            btnHelp.Enabled = page.pb_HelpButtonEnabled;
            btnNext.Text = (page.PageType == WizardPageType.last) ? "Finish" : "Next >";
        }
    }

    /// <summary>
    /// Moves the wizard from page to page and remembers the pages passed.
    /// </summary>
    public class WizardPageController
    {
        private WizardFormBase wizardForm;
        private Stack<PageBase> previousPages = new Stack<PageBase>();

        public WizardPageController(WizardFormBase form)
        {
            wizardForm = form;
        }

        public PageBase CurrentPage { get; private set; }

        /// <summary>
        /// Shows the given page; a null page leaves the current one in place.
        /// </summary>
        public void GoNext(PageBase page)
        {
            if (page == null)
            {
                return;
            }
            if (CurrentPage != null)
            {
                previousPages.Push(CurrentPage);
            }
            Show(page);
        }

        public void GoPrevious()
        {
            if (previousPages.Count > 0)
            {
                Show(previousPages.Pop());
            }
        }

        private void Show(PageBase page)
        {
            CurrentPage = page;
            wizardForm.ShowPage(page);
        }
    }
}
