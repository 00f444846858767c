/*
 * Checks that double-clicking the task panel of the shared calibrated session opens the session
 * log with the run's statements in order. It also checks that closing and reopening the log shows
 * that text again. Each wait pumps messages until the log form reaches the expected state.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CalibrationApplication.Tests
{
    public class SessionLogTests
    {
        private static void DoubleClick(Control control)
        {
            // Invokes Control's protected OnDoubleClick, so the panel's DoubleClick handlers run
            // without a real mouse event.
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void DoubleClickOnTaskPanel_ShowsTheRunsStatementsAgainAfterClosing()
        {
            Gui.Run(() =>
            {
                WizardSession session = Calibrated.Session;
                Form log = session.CalibrationPage.frmSessionLog;
                Func<string> text = () => log.Controls.Find("txtLog", false).Single().Text;

                DoubleClick(session.Find<Panel>("pnlTaskList"));
                Gui.PumpUntil(() => log.Visible && text().Contains("Setting Freq to 6000  GHz"), 30);

                string shown = text();
                int alert = shown.IndexOf("10 MHz is below range - setting sensor to 50MHz");
                int first = shown.IndexOf("Setting Freq to 10  GHz");
                // The below-range alert must come before the first frequency statement; a missing
                // alert gives -1 and fails the range.
                Assert.InRange(alert, 0, first);
                Assert.True(first < shown.IndexOf("Set Single Frequency successful", first));
                Assert.True(first < shown.IndexOf("Setting Freq to 6000  GHz"));

                log.Close();
                Gui.PumpUntil(() => !log.Visible, 30);
                DoubleClick(session.Find<Panel>("pnlTaskList"));
                Gui.PumpUntil(() => log.Visible, 30);
                Assert.StartsWith(shown, text());
            });
        }
    }
}
