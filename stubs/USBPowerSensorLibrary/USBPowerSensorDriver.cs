// Stand-in for the USB power sensor's driver (a device). It simulates one sensor on one port,
// cabled to the instrument's source port: a reading is the output power that the instrument's
// driver stand-in (libVesuvius_DLL_Driver.so) reports for its present settings, with the reading
// noise of a real sensor (up to 0.01 dB either way, from a fixed seed so that runs repeat).
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace USBPowerSensorLibrary
{
    public class USBPowerSensorDriver
    {
        /// <summary>
        /// The one port the simulated sensor sits on.
        /// </summary>
        private const string SensorPort = "COM3";

        /// <summary>
        /// Largest reading noise, in dB.
        /// </summary>
        private const double NoiseAmplitude_dB = 0.01;

        private Random noise = new Random(4127);

        private bool connected;

        /// <summary>
        /// Rated frequency range of the sensor.
        /// </summary>
        public double USBPS_MinFrequency_MHz = 50;
        public double USBPS_MaxFrequency_MHz = 6000;

        [DllImport("Vesuvius_DLL_Driver.dll")]
        private static extern double WD_Vesuvius_Stub_OutputPower_dBm();

        /// <summary>
        /// Ports that hold a sensor.
        /// </summary>
        public string[] USBPS_ListSensors()
        {
            return new string[] { SensorPort };
        }

        /// <summary>
        /// Opens the sensor on the given port; true only for a port that holds one.
        /// </summary>
        public bool USBPS_Connect(string port)
        {
            connected = Array.IndexOf(USBPS_ListSensors(), port) >= 0;
            return connected;
        }

        public void USBPS_Disconnect()
        {
            connected = false;
        }

        /// <summary>
        /// The simulated sensor reads at any time while connected; it needs no start or stop.
        /// </summary>
        public void USBPS_SendStart(bool continuous = true)
        {
        }

        public void USBPS_SendStop()
        {
        }

        /// <summary>
        /// Identification of the connected sensor, empty while none is connected.
        /// </summary>
        public string USBPS_RequestIDN()
        {
            return connected ? "USB power sensor stand-in on " + SensorPort : "";
        }

        /// <summary>
        /// The simulated sensor has no temperature of its own to report.
        /// </summary>
        public void USBPS_GetTemperature()
        {
        }

        /// <summary>
        /// The simulated sensor has no offset to zero.
        /// </summary>
        public void USBPS_ZeroSensor()
        {
        }

        /// <summary>
        /// The simulated sensor's reading does not depend on the frequency it is set to.
        /// </summary>
        public void USBPS_SetFrequency(double frequency_GHz)
        {
        }

        /// <summary>
        /// Power at the instrument's source port in dBm, as text; empty while not connected.
        /// </summary>
        public string USBPS_GetPower()
        {
            if (!connected)
            {
                return "";
            }
            double reading = WD_Vesuvius_Stub_OutputPower_dBm() + NoiseAmplitude_dB * (2 * noise.NextDouble() - 1);
            return reading.ToString(CultureInfo.CurrentCulture);
        }
    }
}
