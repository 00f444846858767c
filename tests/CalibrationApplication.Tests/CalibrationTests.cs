/*
 * Drives the calibration wizard through its GUI and checks the saved forward flat-power table byte
 * by byte, reading it back with VesuviusSerializedCalData.DeSerialize and the offset helpers
 * below. The first test reads a finished run from Calibrated, and the two serialization tests fill
 * FlatPwrCalData directly. The last two start runs from the calibration page and check dialogs,
 * task images, buttons and output files. Every test body runs inside Gui.Run.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalibrationApplication.Tests
{
    public class CalibrationTests
    {
        // Byte offsets of the flat-power table: time stamp, point count, frequencies, then one
        // block per level (point count, targets, powers, attenuations), temperature, checksum.
        private const int FreqPointsAt = 24, FreqAt = 28, BlocksAt = 428, BlockSize = 8044;
        /// <summary>
        /// A level block holds its point count in the first byte, then 20 two-byte targets (4 + 40
        /// = 44), then 20 x 100 two-byte powers (44 + 4000 = 4044) and as many attenuations (4044 +
        /// 4000 = 8044). Three blocks from 428 end at 428 + 3 x 8044 = 24560, where the temperature
        /// starts; the checksum starts 4 bytes later.
        /// </summary>
        private const int TargetsAt = 4, PowersAt = 44, AttensAt = 4044, TemperatureAt = 24560, ChecksumAt = 24564;

        private static short Power(byte[] table, int level, int row, int freq)
        {
            // Rows are 100 frequencies wide, so level 2, row 19, frequency 99 sits at 428 + 2 x
            // 8044 + 44 + 2 x 1999 = 20558.
            return BitConverter.ToInt16(table, BlocksAt + level * BlockSize + PowersAt + 2 * (row * 100 + freq));
        }

        private static ushort Atten(byte[] table, int level, int row, int freq)
        {
            return BitConverter.ToUInt16(table, BlocksAt + level * BlockSize + AttensAt + 2 * (row * 100 + freq));
        }

        private static short Target(byte[] table, int level, int row)
        {
            // Targets have one entry per row and no frequency index.
            return BitConverter.ToInt16(table, BlocksAt + level * BlockSize + TargetsAt + 2 * row);
        }

        [Fact]
        public void StartPowerCal_SavesTableOfTargetsAndStandInSlope()
        {
            Gui.Run(() =>
            {
                WizardSession session = Calibrated.Session;
                string[] dialogs = Calibrated.Dialogs;

                Assert.StartsWith("Power Sensor Zero Cal|", dialogs[0]);
                Assert.StartsWith("Power Sensor Zero Cal Complete|", dialogs[1]);
                // Three points below the sensor's 50 MHz, on each of the four measured rows.
                Assert.Equal(12, dialogs.Count(d => d.StartsWith("Alert Power Sensor Low Frequency Limit!|")));
                Assert.Equal("Calibration Completed|Modular VNA Power Calibration Complete", dialogs.Last());
                for (int task = 0; task < 7; task++)
                {
                    Assert.Equal(1, session.TaskImage(task));
                }
                Assert.True(session.Find<Button>("btnNext").Enabled);
                Assert.True(session.Find<Button>("btnSendCalData").Enabled);

                // Single fails the test unless the run left exactly one forward CSV log in the
                // session folder.
                string[] csv = File.ReadAllLines(Directory.GetFiles(session.Folder, "fwd_*.csv").Single());
                Assert.StartsWith("Pwr Level, Target Pwr(dbM), Power (dBm),Freq (MHz), Atten.", csv[0]);
                // One line per frequency point for the 5 dBm target at HIGH_PWR.
                Assert.Equal(100, csv.Count(l => l.StartsWith("HIGH_PWR,5,")));

                byte[] table = new VesuviusSerializedCalData().DeSerialize().serializableData;
                Assert.Equal(24576, table.Length);
                Assert.Equal(100, BitConverter.ToUInt16(table, FreqPointsAt));
                for (int f = 0; f < 100; f++)
                {
                    // Each frequency is a 4-byte unsigned value, the list entry times 100000
                    // truncated by the cast.
                    Assert.Equal((uint)(p5_Cal_List.VSV_Frequencies[f] * 100000), BitConverter.ToUInt32(table, FreqAt + 4 * f));
                }
                // Point counts of the three level blocks, so level 1 has 15 rows and its last
                // target is row 14.
                Assert.Equal(new byte[] { 20, 15, 20 }, new[] { table[BlocksAt], table[BlocksAt + BlockSize], table[BlocksAt + 2 * BlockSize] });
                // Targets are in hundredths of dBm: -1400 is -14 dBm.
                Assert.Equal(-1400, Target(table, 0, 0));
                Assert.Equal(-2800, Target(table, 1, 14));
                Assert.Equal(-600, Target(table, 2, 19));

                // Measured rows (level, row, target dBm, the level's base power): the attenuator
                // left at each point gives the target within the acceptance window, and falls as
                // the stand-in loses 0.5 dB per GHz.
                var measured = new[] { new[] { 0, 17, -4, 21.0 }, new[] { 0, 18, 5, 21.0 }, new[] { 1, 2, -34, -24.0 }, new[] { 2, 1, -16, -3.0 } };
                foreach (double[] row in measured)
                {
                    int level = (int)row[0], index = (int)row[1];
                    for (int f = 0; f < 100; f++)
                    {
                        // Attenuation is in tenths of dB; for example base 21 dBm, attenuation 245
                        // and 1000 MHz give 21 - 24.5 - 0.5 = -4.0 dBm, inside -4 plus or minus
                        // 0.3.
                        double output = row[3] - Atten(table, level, index, f) / 10.0 - 0.5 * p5_Cal_List.VSV_Frequencies[f] / 1000;
                        Assert.InRange(output, row[2] - 0.3, row[2] + 0.3);
                        // Stored powers are hundredths of dBm, at most 2 counts (0.02 dB) below
                        // the target and never above it.
                        Assert.InRange(Power(table, level, index, f), row[2] * 100 - 2, row[2] * 100);
                    }
                    // First minus last attenuation must be 25 to 35 tenths, so 2.5 to 3.5 dB less
                    // attenuation is left at the last point than at the first.
                    Assert.InRange(Atten(table, level, index, 0) - Atten(table, level, index, 99), 25, 35);
                }
                // A row filled from the measured one: 2 dB below -4 dBm is 20 counts more.
                Assert.Equal(-600, Power(table, 0, 16, 50));
                Assert.Equal(Atten(table, 0, 17, 50) + 20, Atten(table, 0, 16, 50));

                Assert.Equal(312, BitConverter.ToInt16(table, TemperatureAt));
                // The time stamp's first field is the year at the time the table was written.
                Assert.Equal((uint)DateTime.Now.Year, BitConverter.ToUInt32(table, 0));
                // The checksum is a plain sum of the first 24 bytes, the time stamp.
                Assert.Equal(table.Take(24).Sum(b => b), BitConverter.ToInt32(table, ChecksumAt));
            });
        }

        [Fact]
        public void FlatPowerTable_SerializesFieldsAtTheirOffsetsWithTimeStampChecksum()
        {
            Gui.Run(() =>
            {
                WizardSession.Enter(WizardSession.NewFolder());
                FlatPwrCalData data = new FlatPwrCalData();
                VesuviusSerializedCalData.TIME_STAMP_STRUCT stamp = new VesuviusSerializedCalData.TIME_STAMP_STRUCT { Year = 2026, Date = 14, Month = 12, Hour = 23, Minute = 59, Second = 58 };
                data.FwdFlatPowerCal.time_stamp = stamp;
                data.FwdFlatPowerCal.FreqPoints = 100;
                data.FwdFlatPowerCal.Freq[99] = 600000000;
                data.FwdFlatPowerCal.PwrCal[2].PwrPoints = 20;
                data.FwdFlatPowerCal.PwrCal[2].TargetPwr[19] = -600;
                // Flat arrays index as row x 100 + frequency, so 19 x 100 + 99 = 1999 is the last
                // cell of a 20-row block.
                data.FwdFlatPowerCal.PwrCal[2].Pwr[19 * 100 + 99] = -601;
                data.FwdFlatPowerCal.PwrCal[2].Atten[19 * 100 + 99] = 315;
                data.FwdFlatPowerCal.TemperatureSensor = -240;
                // Calc_Checksum sums the time stamp's bytes, so it is called only after time_stamp
                // is set.
                data.FwdFlatPowerCal.Checksum = data.Calc_Checksum();
                data.Serialize();

                byte[] table = new VesuviusSerializedCalData().DeSerialize().serializableData;
                Assert.Equal(new uint[] { 2026, 14, 12, 23, 59, 58 }, Enumerable.Range(0, 6).Select(i => BitConverter.ToUInt32(table, 4 * i)));
                Assert.Equal(100, BitConverter.ToUInt16(table, FreqPointsAt));
                Assert.Equal(600000000u, BitConverter.ToUInt32(table, FreqAt + 4 * 99));
                Assert.Equal(20, table[BlocksAt + 2 * BlockSize]);
                Assert.Equal(-600, Target(table, 2, 19));
                Assert.Equal(-601, Power(table, 2, 19, 99));
                Assert.Equal(315, Atten(table, 2, 19, 99));
                Assert.Equal(-240, BitConverter.ToInt16(table, TemperatureAt));
                // The checksum is the sum of the time stamp's 24 bytes.
                Assert.Equal(2026 % 256 + 2026 / 256 + 14 + 12 + 23 + 59 + 58, BitConverter.ToInt32(table, ChecksumAt));
                // 2026 is stored little-endian as bytes 234 and 7, so the checksum above is 234 +
                // 7 + 14 + 12 + 23 + 59 + 58 = 407; the 8 bytes after it, up to 24576, must be
                // zero.
                Assert.Equal(0, BitConverter.ToInt64(table, 24568));
            });
        }

        [Fact]
        public void FlatPowerTable_SaveThatFailsIsReportedToTheCaller()
        {
            Gui.Run(() =>
            {
                string folder = WizardSession.NewFolder();
                WizardSession.Enter(folder);
                // The profile folder is a file, so no folder can be made under it.
                string profile = Path.Combine(folder, "profile");
                File.WriteAllText(profile, "");
                Environment.SetEnvironmentVariable("ALLUSERSPROFILE", profile);

                // The test passes only if the failed save reaches the caller as an IOException.
                Assert.Throws<IOException>(() => new FlatPwrCalData().Serialize());
            });
        }

        [Fact]
        public void StartPressedTwiceThenCancelOnRangeAlert_OneRunEndsWithSendDisabled()
        {
            Gui.Run(() =>
            {
                WizardSession session = new WizardSession();
                session.GoToCalibrationPage(chooseSensor: true);

                // RunCalibration presses Start Power Cal a second time while this run is going,
                // in another working folder, as a press in a later minute would get a CSV log of
                // its own.
                session.Click("button1");
                // Waits for task 0's image to read 2, so the folder change and the second press
                // happen while the first run is going.
                Gui.PumpUntil(() => session.TaskImage(0) == 2, 30);
                Directory.SetCurrentDirectory(WizardSession.NewFolder());
                // Dialogs starting with Alert are answered Cancel, all others OK.
                string[] dialogs = session.RunCalibration(d => d.StartsWith("Alert") ? DialogResult.Cancel : DialogResult.OK);

                // A single zero-cal dialog shows that the second press did not start a second run.
                Assert.Equal(1, dialogs.Count(d => d.StartsWith("Power Sensor Zero Cal|")));
                Assert.Equal("|Ready to release DUT Cancel called from Power Sensor Low Frequency Limit Check.", dialogs.Last());
                Gui.PumpUntil(() => session.Find<Button>("btnNext").Enabled, 30);
                // Cancelling leaves Send disabled and writes no calibration output files.
                Assert.False(session.Find<Button>("btnSendCalData").Enabled);
                Assert.Empty(session.CalOutFiles);
                // Next reads Finish on the calibration page and closes the program.
                session.Click("btnNext");
                Assert.True(session.Form.IsDisposed);
            });
        }

        [Fact]
        public void NoSensorChosen_FailsFirstTaskAndStopsTheRun()
        {
            Gui.Run(() =>
            {
                WizardSession session = new WizardSession();
                session.GoToCalibrationPage(chooseSensor: false);

                using (DialogAnswerer answerer = new DialogAnswerer(d => DialogResult.OK))
                {
                    session.Click("button1");
                    // After task 0's image turns 0 the test waits two more seconds, giving any
                    // later task time to start before the checks below.
                    Gui.PumpUntil(() => session.TaskImage(0) == 0, 30);
                    DateTime settled = DateTime.Now.AddSeconds(2);
                    Gui.PumpUntil(() => DateTime.Now > settled, 30);

                    // No later task starts and no dialog opens.
                    Assert.Equal(3, session.TaskImage(1));
                    Assert.Empty(answerer.Seen);
                }
                Assert.False(session.Find<Button>("btnSendCalData").Enabled);
                // Opening the log with FileShare.None throws while any other handle still holds
                // the file.
                Assert.Empty(session.CalOutFiles);
                // The run has closed its CSV log.
                File.Open(Directory.GetFiles(session.Folder, "fwd_*.csv").Single(), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
                session.Click("btnCancel");
            });
        }
    }
}
