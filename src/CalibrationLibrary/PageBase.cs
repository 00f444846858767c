using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CalibrationLibrary
{
    /// <summary>
    /// Base of every wizard page. A page carries the state of the wizard's buttons while it is
    /// shown and the links to the pages that follow it.
    /// </summary>
    public class PageBase : UserControl
    {
        #region Globals
        public bool pb_PreviousButtonEnabled = true;
        public bool pb_NextButtonEnabled = true;
        public bool pb_CancelButtonEnabled = true;
        public bool pb_HelpButtonEnabled = true;

        private WizardFormBase parentForm;
        private WizardPageType pageType;
        private List<PageBase> nextPages = new List<PageBase>();
        #endregion Globals

        #region Constructors
        /// <summary>
        /// Designer constructor: a middle page with no wizard form.
        /// </summary>
        public PageBase()
            : this(null, WizardPageType.middle)
        {
        }

        public PageBase(WizardFormBase parent)
            : this(parent, WizardPageType.middle)
        {
        }

        public PageBase(WizardFormBase parent, WizardPageType pageType)
        {
            parentForm = parent;
            this.pageType = pageType;
        }
        #endregion Constructors

        public WizardPageType PageType
        {
            get { return pageType; }
        }

        /// <summary>
        /// Adds a link to a following page; the first one added is the default.
        /// </summary>
        public void AddNext(PageBase nextPage)
        {
            nextPages.Add(nextPage);
        }

        public PageBase GetNext()
        {
            return GetNext(0);
        }

        /// <summary>
        /// The page at the given link, or null when the page has no such link.
        /// </summary>
        public PageBase GetNext(int index)
        {
            if (index < 0 || index >= nextPages.Count)
            {
                return null;
            }
            return nextPages[index];
        }

        /// <summary>
        /// Sets the wizard form's buttons from the page's flags. Safe from a worker thread: the
        /// change is then queued to the form's thread.
        /// </summary>
        public void UpdateFormButtonStatus(PageBase page)
        {
            if (parentForm == null)
            {
                return;
            }
            if (parentForm.InvokeRequired)
            {
                parentForm.BeginInvoke(new Action<PageBase>(parentForm.SetButtonStatus), page);
            }
            else
            {
                parentForm.SetButtonStatus(page);
            }
        }
    }
}
