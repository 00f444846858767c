/*
 * Exercises the Send Cal Data button on the shared calibrated session. One test compares the bytes
 * the instrument receives with the program's deserialized table. The other blocks the receiving
 * path with a folder and expects a failure dialog and a false success flag. Each test answers
 * every dialog with OK.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalibrationApplication.Tests
{
    public class SendCalDataTests
    {
        [Fact]
        public void SendCalData_InstrumentTakesTheTableHeldInCalOut()
        {
            Gui.Run(() =>
            {
                WizardSession session = Calibrated.Session;
                // The received block lands in this file inside the session folder, which
                // Calibrated.Session has just made the working directory.
                string received = Path.Combine(session.Folder, "InstrumentFlatPowerCal.bin");

                string[] dialogs;
                using (DialogAnswerer answerer = new DialogAnswerer(d => DialogResult.OK))
                {
                    // The send runs on the window's thread and returns once its dialog is answered.
                    session.Click("btnSendCalData");
                    dialogs = answerer.Seen;
                }

                // Dialogs are recorded as caption|text, so an empty caption leaves the text right
                // after the bar; Single also fails if a second dialog appeared.
                Assert.Equal("| Flat Power Cal Data Sent Successfully\n\n Select the finish button to exit the application", dialogs.Single());
                byte[] table = new VesuviusSerializedCalData().DeSerialize().serializableData;
                Assert.Equal(24576, table.Length);
                Assert.Equal(table, File.ReadAllBytes(received));
            });
        }

        [Fact]
        public void SendCalData_TransferThatFailsIsReportedAsFailed()
        {
            Gui.Run(() =>
            {
                WizardSession session = Calibrated.Session;
                // A folder where the instrument keeps the block makes it refuse the transfer.
                string received = Path.Combine(session.Folder, "InstrumentFlatPowerCal.bin");
                File.Delete(received);
                Directory.CreateDirectory(received);
                try
                {
                    string[] dialogs;
                    using (DialogAnswerer answerer = new DialogAnswerer(d => DialogResult.OK))
                    {
                        session.Click("btnSendCalData");
                        dialogs = answerer.Seen;
                    }

                    Assert.Equal("|failed", dialogs.Single());
                    Assert.False(session.CalibrationPage.calDataSendSucess);
                }
                finally
                {
                    // Removes the blocking folder even when an assertion fails, because later
                    // tests reuse the shared session's folder.
                    Directory.Delete(received);
                }
            });
        }
    }
}
