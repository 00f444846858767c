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
    }
}
