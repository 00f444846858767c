/*
 * Drives the wizard and the external frequency table on the Gui thread. The first test walks a
 * fresh session from the welcome page to the calibration page, checks the port and button states,
 * and confirms that Cancel disposes the form. The second feeds files to the table's load handler
 * through reflection. A good file fills the grid and is released. A file with text is refused with
 * one message and leaves the grid unchanged.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CalibrationApplication.Tests
{
    public class WizardTests
    {
        [Fact]
        public void NextTwiceWithSensorChosen_ShowsCalibrationPageWithChosenPort()
        {
            Gui.Run(() =>
            {
                WizardSession session = new WizardSession();
                Assert.IsType<p1_Welcome>(session.CurrentPage);

                session.GoToCalibrationPage(chooseSensor: true);

                Assert.IsType<p5_Cal_List>(session.CurrentPage);
                Assert.Equal("COM3", session.Form.ComPort);
                Assert.False(session.Find<System.Windows.Forms.Button>("btnSendCalData").Enabled);
                Assert.Equal("Finish", session.Find<System.Windows.Forms.Button>("btnNext").Text);
                session.Click("btnCancel");
                Assert.True(session.Form.IsDisposed);
            });
        }

        /// <summary>
        /// Hands the file to the table's load dialog as if the user had confirmed it; true when
        /// the file is refused.
        /// </summary>
        private static bool LoadFrequencies(ExternalInputTable table, string file)
        {
            OpenFileDialog dialog = (OpenFileDialog)typeof(ExternalInputTable).GetField("openFileDialog1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(table);
            dialog.FileName = file;
            // The handler signals refusal by setting Cancel on these arguments, and the method
            // returns that flag.
            CancelEventArgs confirm = new CancelEventArgs();
            typeof(ExternalInputTable).GetMethod("openFileDialog1_FileOk", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(table, new object[] { dialog, confirm });
            return confirm.Cancel;
        }

        [Fact]
        public void FrequencyFile_LoadsFirstFieldsSkippingBlankLines_RefusesOneWithTextAndKeepsTheGrid()
        {
            Gui.Run(() =>
            {
                string file = Path.Combine(WizardSession.NewFolder(), "frequencies.csv");
                using (ExternalInputTable table = new ExternalInputTable())
                {
                    DataGridView grid = (DataGridView)table.Controls.Find("dataGridView1", true).Single();
                    // Each first field should appear in the grid divided by a million: 2500000000
                    // becomes 2500 and 1000000000 becomes 1000, and the blank line adds no row.
                    File.WriteAllText(file, "2500000000\n1000000000,Hz\n\n");
                    Assert.False(LoadFrequencies(table, file));
                    // The file is no longer held once loaded.
                    using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

                    File.WriteAllText(file, "3000000000\nGHz\n");
                    using (DialogAnswerer answerer = new DialogAnswerer(text => DialogResult.OK))
                    {
                        // The whole file is refused because its second line's first field is GHz
                        // rather than a number, and exactly one message names it.
                        Assert.True(LoadFrequencies(table, file));
                        Assert.Contains("GHz", Assert.Single(answerer.Seen));
                    }
                    // Only the first file's rows remain, which shows a refused load keeps the
                    // grid; the grid's new-row placeholder is left out of the comparison.
                    Assert.Equal(new[] { "2500", "1000" }, grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow).Select(row => row.Cells[0].Value));
                }
            });
        }
    }
}
