/*
 * Declares the operations the application uses on the instrument: sweep control flags, hardware
 * configuration writes, raw USB and firmware transfers, calibration steps, and serial-number and
 * timestamp writes. Every member returns a bool, except WriteGainMode, which returns nothing, and
 * PacketSize, which is a set-only property.
 */
using System.IO;
using System.Xml.Serialization;

namespace CalibrationApplication
{
    public interface IMobius
    {
        //Background sweep methods
        bool WaitFlag();
        bool StopFlag();
        bool WriteBufferFull(byte val);
        bool WriteWaitFlag(byte val);
        bool WriteStopFlag(byte val);

        //Cal Methods
        bool ConnectToMobius();

        //Hardware setup 
        bool WriteMobiusMode(byte realtimeMode);
        /// <summary>
        /// Takes the MEASUREMENT_DIRECTION enum, whose values 1 to 3 match Compute's sweep
        /// direction constants.
        /// </summary>
        bool WriteMeasurementType(MEASUREMENT_DIRECTION measurementType);
        bool WriteDoIFCal(byte doIFCal);
        bool WriteConfiguration(uint startFrequency, uint stopFrequency, uint frequencyStep, uint numberOfPoints, uint samplesPerPoint, bool singleSweep);
        /// <summary>
        /// This overload adds a bMobius flag to the same configuration values.
        /// </summary>
        bool WriteConfiguration(uint startFrequency, uint stopFrequency, uint frequencyStep, uint numberOfPoints, uint samplesPerPoint, bool singleSweep, bool bMobius);
        bool WriteGainType(byte GainType);
        void WriteGainMode(byte GainMode);
        bool WritePowerControl(byte use_pwr_control);
        bool WriteSrcPowerLevel(float powerLevel);
        bool WriteOutputLevel(uint Level);
        bool WriteOutputAttenuation(uint AttenValA, uint AttenValB, uint LfLvlDac);

        //low level read/write
        bool WriteUSBData(ushort address, ref byte[] Data, ref int numberOfBytes);
        bool ProgramOutputValues();
        bool SetCalMode(byte CalMode);

        bool Reconfigure(uint samplesPerPoint, bool singleSweep);
        bool GetVersionNumbers(ref int USBVersion, ref int rainbowVersion);

        bool StartSweep();
        bool StopSweep();
        bool StartVCOCal();
        bool SetSingleFrequency();
        bool ResetUSBFifos();
        bool Busy();

        bool BulkTransferInProgress();

        bool DownloadUSBFirmware();
        bool ReadBlockFromHEXFile(StreamReader Firmware, ref int startAddress, ref byte[] BlockBuffer, ref int NumBytes);
        /// <summary>
        /// Write-only property; no getter is declared.
        /// </summary>
        uint PacketSize { set; }

        bool PrepareForFreqListSend();
        /// <summary>
        /// Its byte array and count have the same form as Compute's DataBuffer and
        /// NumberOfBytesInList.
        /// </summary>
        bool WriteSettingData(ref byte[] Data, ref int NumberOfBytes);
        bool SetPreLockDetectDelay(int DwellTime_us);

        bool PrepareForFlatPowerCalibrationValues();

        bool StartReferenceChannelIFGainCal();
        
        //Gain correction related items
        bool GetRefChannelIFGainCorrections(ref VesuviusSerializedCalData.KFactorGainStruct KFGains);
        bool GetHardwareTemperature(ref short TemperatureReading);
        bool UpdateDateTimeStamp();
        bool SendFlatPowerCal(ref byte[] Data, ref int NumberOfBytes);

        //Serial number related code
        bool PrepareForTimeStamp();         
        bool SendSerialNumber(uint number);  
    }
}
