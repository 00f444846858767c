using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalibrationLibrary
{
    /// <summary>
    /// Session log window. Statements may be logged from any thread; the window lists every
    /// statement logged since the program started, refreshed by a timer.
    /// </summary>
    public class LogForm : Form
    {
        private static readonly List<string> statements = new List<string>();

        private TextBox txtLog;
        private Timer refreshTimer;
        private int linesShown;

        public LogForm()
        {
            this.txtLog = new TextBox();
            this.refreshTimer = new Timer();
            this.SuspendLayout();

            this.txtLog.Dock = DockStyle.Fill;
            this.txtLog.Multiline = true;
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Both;
            this.txtLog.WordWrap = false;
            this.txtLog.Name = "txtLog";

            this.refreshTimer.Interval = 250;
            this.refreshTimer.Tick += new EventHandler(this.refreshTimer_Tick);

            this.ClientSize = new Size(500, 400);
            this.Controls.Add(this.txtLog);
            this.Name = "LogForm";
            this.Text = "Session Log";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Keeps the window's text up to date while true.
        /// </summary>
        public bool EnableTimer
        {
            get { return refreshTimer.Enabled; }
            set { refreshTimer.Enabled = value; }
        }

        /// <summary>
        /// Adds a statement to the session log.
        /// </summary>
        public static void LogStatement(string statement)
        {
            lock (statements)
            {
                statements.Add(statement);
            }
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            string[] newLines;
            lock (statements)
            {
                newLines = statements.GetRange(linesShown, statements.Count - linesShown).ToArray();
            }
            if (newLines.Length > 0)
            {
                txtLog.AppendText(string.Join(Environment.NewLine, newLines) + Environment.NewLine);
                linesShown += newLines.Length;
            }
        }

        /// <summary>
        /// Closing by the user hides the window so that it can be shown again.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
