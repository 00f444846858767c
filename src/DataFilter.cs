/*
 * Controls a measurement instrument through the native Vesuvius driver DLL from one shared object.
 * Settings go out as register writes that move one byte per driver call, with multi-byte values
 * sent low byte first to consecutive addresses. Commands go out as a single command byte sent as
 * an ISR message to address 0. Status bytes such as busy, wait and bulk-transfer are read back the
 * same byte-at-a-time way and polled in busy loops. USBWrite and USBRead take one lock around each
 * transfer, so transfers from different threads do not interleave their bytes. The last sweep
 * settings are cached, so Reconfigure can resend them with a new sample count.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

namespace CalibrationApplication
{
   /// <summary>
   /// The constructor is private, so code outside this class can only get an object through the
   /// static Instance property, which creates it and opens the device on first use.
   /// </summary>
   public class DataFilter : IMobius
   {
      /// <summary>
      /// These are the defaults until a configuration is written: 3 samples per point and 201
      /// points. The zero frequencies make Reconfigure return true without sending anything until
      /// WriteConfiguration has stored nonzero start, stop and step values.
      /// </summary>
      private DataFilter()
      {
         hDevice = IntPtr.Zero;
         accessLock = new Object();
         isSweeping = false;
         isYodaBridge = true;
         LastLine = string.Empty;
         StartFrequency = 0;
         StopFrequency = 0;
         FrequencyStep = 0;
         SamplesPerPoint = 3;
         IsSingleSweep = false;
         TotalNumberOfPoints = 201;
         packetSize = 10;
      }
      /// <summary>
      /// The first call creates the object, enumerates devices, writes the startup registers, reads
      /// the device info and registers the device. Each later call returns the same object. The
      /// creation check takes no lock of its own.
      /// </summary>
      public static DataFilter Instance
      {
         get
         {
            if (instance == null)
            {
               instance = new DataFilter();
               // The device count goes straight into the new object's NumDevices, which the
               // finalizer uses to decide whether to unregister.
               WD_Vesuvius_RetType wdret = WD_Vesuvius_EnumerateDevices(out instance.NumDevices);
               if (wdret == WD_Vesuvius_RetType.WD_VESUVIUS_STATUS_OK)
               {
                  int NumBytes = 1;
                  byte val;
                  byte[] myData = new byte[NumBytes];
                  IntPtr HDevice = System.IntPtr.Zero;
                  // On each pass, value n is written to register address n, for n from 0 to 5.
                  // Each pass is a one-byte write through the same path as every other register
                  // write.
                  for (val = 0; val < 6; val++)
                  {
                     myData[0] = val;
                     // The write goes through USBWrite with the lock taken, before any
                     // configuration is sent.
                     instance.USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, val, ref myData, ref NumBytes);
                  }

                  WD_Vesuvius_Device_Info DevInfo = new WD_Vesuvius_Device_Info();
                  // instance is already set at this point, so reading Instance returns the object
                  // being built and does not run this block again.
                  wdret = WD_Vesuvius_GetDeviceInfo( Instance.DeviceIdx, out DevInfo );
                  if (wdret == WD_Vesuvius_RetType.WD_VESUVIUS_STATUS_OK)
                  {
                     // The device is registered only if GetDeviceInfo succeeded. Neither return
                     // code is reported to the caller.
                     wdret = WD_Vesuvius_RegisterDevice( Instance.DeviceIdx );
                  }
               }
            }
            // The object is returned even if enumeration or registration failed. Later reads and
            // writes then report failure through their own return values.
            return instance;
         }
      }

      /// <summary>
      /// The device is unregistered only when enumeration reported at least one device. The index
      /// is read through Instance, which by then refers to an existing object.
      /// </summary>
      ~DataFilter()
      {
         if (NumDevices > 0)
            WD_Vesuvius_UnRegisterDevice( Instance.DeviceIdx );
      }

      /// <summary>
      /// The lock object is created lazily if it is missing. The constructor already sets it, so
      /// this getter normally returns that same object.
      /// </summary>
      public object AccessLock
      {
         get
         {
            if (accessLock == null)
               accessLock = new Object();
            return accessLock;
         }
      }

      private bool IsSweeping
      {
         get
         {
            return isSweeping;
         }
         set
         {
            isSweeping = value;
         }
      }

      /// <summary>
      /// If the handle is zero, the getter asks ConnectToMobius to connect. If that fails, the
      /// handle is set back to zero, so the getter returns zero rather than a partial value.
      /// </summary>
      private IntPtr HDevice
      {
         get
         {
            if (hDevice == System.IntPtr.Zero)
            {
               if (ConnectToMobius() != true)
                  hDevice = System.IntPtr.Zero;
            }
            return hDevice;
         }
         set
         {
            hDevice = value;
         }
      }

      /// <summary>
      /// The result is true only when the one-byte read succeeds and the byte is nonzero. A failed
      /// read counts as "not waiting", so spin loops on this method end when reads fail.
      /// </summary>
      public bool WaitFlag()
      {
         byte[] Data = new byte[1];

         if (USBRead(HDevice, (ushort)WindriverConstants.WAIT_FLAG, ref Data, 1) == true && (Data[0] != (byte)0))
            return true;
         else
            return false;
      }

      /// <summary>
      /// This follows the same rule as WaitFlag: a failed read or a zero byte both give false.
      /// </summary>
      public bool StopFlag()
      {
         byte[] Data = new byte[1];

         if (USBRead(HDevice, (ushort)WindriverConstants.STOP_FLAG, ref Data, 1) == true && (Data[0] != (byte)0))
            return true;
         else
            return false;
      }

      /// <summary>
      /// This is a one-byte write to the buffer-full register. Clearing it is the first step of the
      /// upload handshake in SendFlatPowerCal and UpdateDateTimeStamp.
      /// </summary>
      public bool WriteBufferFull(byte val)
      {
         int NumBytes = 1;
         byte[] Data = new byte[NumBytes];

         Data[0] = val;
         bool Result = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.BUFFER_FULL, ref Data, ref NumBytes);
         return Result;
      }

      /// <summary>
      /// Setting this flag to 1 before the prepare command is what the handshake later waits on.
      /// The firmware is expected to clear it when it is ready for the data.
      /// </summary>
      public bool WriteWaitFlag(byte val)
      {
         int NumBytes = 1;
         byte[] Data = new byte[NumBytes];

         Data[0] = val;
         bool Result = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.WAIT_FLAG, ref Data, ref NumBytes);
         return Result;
      }

      public bool WriteStopFlag(byte val)
      {
         int NumBytes = 1;
         byte[] Data = new byte[NumBytes];

         Data[0] = val;
         bool Result = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.STOP_FLAG, ref Data, ref NumBytes);
         return Result;
      }

      public bool ConnectToMobius()
      {
         bool bSuccess = true;
         return bSuccess;
      }

      private void CloseConnection()
      {
      }

      /// <summary>
      /// The cached MeasurementType changes only if the register write succeeded. After a failure
      /// the cache still holds the last value the device accepted.
      /// </summary>
      public bool WriteMeasurementType(MEASUREMENT_DIRECTION measurementType)
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         // The enum value is cast to a byte, so only its low 8 bits are sent.
         Data[0] = (byte)measurementType;
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.PHASE_SW, ref Data, ref ByteCount);
         if (bSuccess)
            MeasurementType = measurementType;

         return bSuccess;
      }

      public bool WriteGainType(byte GainType)
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = GainType;
         bool bSucess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.GAIN_SETTING, ref Data, ref ByteCount);
         return bSucess;
      }

      public bool SetCalMode( byte CalMode )
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = CalMode;
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.CAL_MODE, ref Data, ref ByteCount);
         return bSuccess;
      }

      /// <summary>
      /// Gain modes 0 and 1 select high output level with a third attenuation value of 1023. Any
      /// value of 2 or more selects low level with all attenuation values at zero. The results of
      /// both writes are discarded.
      /// </summary>
      public void WriteGainMode(byte gainMode)
      {
         if (gainMode < 2)
         {
            WriteOutputLevel(OUTPUT_POWER_HIGH);
            WriteOutputAttenuation(0, 0, 1023);
         }
         else
         {
            WriteOutputLevel(OUTPUT_POWER_LOW);
            WriteOutputAttenuation(0, 0, 0);
         }
      }

      public bool WriteDoIFCal(byte doIFCal)
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = doIFCal;
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.IF_CAL_FLAG, ref Data, ref ByteCount);
         return bSuccess;
      }

      /// <summary>
      /// The value is one byte, so the mask leaves it unchanged.
      /// </summary>
      public bool WritePowerControl(byte use_pwr_control)
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)(use_pwr_control & 0xff);
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.USE_PWR_CONTROL, ref Data, ref ByteCount);
         return bSuccess;
      }

      /// <summary>
      /// The level is scaled by 100 and truncated toward zero, then sent as a 16-bit
      /// two's-complement value, low byte first.
      /// </summary>
      public bool WriteSrcPowerLevel(float powerLevel)
      {
         int val = 0;
         int ByteCount = 2;
         byte[] Data = new byte[ByteCount];

         // For example, 12.5 gives 1250 (0x04E2), so the bytes are 0xE2, 0x04. Likewise -10.0
         // gives -1000, so the bytes are 0x18, 0xFC. Levels outside about ±327.67 lose their upper
         // bits.
         val = (int)(powerLevel * 100.0);
         Data[0] = (byte)(val & 0xff);
         Data[1] = (byte)((val >> 8) & 0xff);
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.SRC_PWR_LVL, ref Data, ref ByteCount);
         return bSuccess;
      }

      /// <summary>
      /// The frequency block goes to DATA_FIFO and the stop frequency to STOP_FREQ. Mobius mode is
      /// set to 0 only when isYodaBridge is true, which the constructor sets. Each step runs only
      /// if the previous one succeeded.
      /// </summary>
      public bool WriteConfiguration(
         UInt32 startFrequency,
         UInt32 stopFrequency,
         UInt32 frequencyStep,
         UInt32 numberOfPoints,
         UInt32 samplesPerPoint,
         bool singleSweep)
      {
         // The block has 17 bytes: start frequency at 0–3, frequency step at 4–7, point count at
         // 8–11 and samples per point at 12–15, each low byte first, and the single-sweep flag at
         // 16. For example, a start of 1000000 (0x000F4240) fills bytes 0–3 with 0x40, 0x42, 0x0F,
         // 0x00.
         int ByteCount = 17;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)((startFrequency >> 0) & 0xFF);
         Data[1] = (byte)((startFrequency >> 8) & 0xFF);
         Data[2] = (byte)((startFrequency >> 16) & 0xFF);
         Data[3] = (byte)((startFrequency >> 24) & 0xFF);

         Data[4] = (byte)((frequencyStep >> 0) & 0xFF);
         Data[5] = (byte)((frequencyStep >> 8) & 0xFF);
         Data[6] = (byte)((frequencyStep >> 16) & 0xFF);
         Data[7] = (byte)((frequencyStep >> 24) & 0xFF);

         Data[8] = (byte)((numberOfPoints >> 0) & 0xFF);
         Data[9] = (byte)((numberOfPoints >> 8) & 0xFF);
         Data[10] = (byte)((numberOfPoints >> 16) & 0xFF);
         Data[11] = (byte)((numberOfPoints >> 24) & 0xFF);

         Data[12] = (byte)((samplesPerPoint >> 0) & 0xFF);
         Data[13] = (byte)((samplesPerPoint >> 8) & 0xFF);
         Data[14] = (byte)((samplesPerPoint >> 16) & 0xFF);
         Data[15] = (byte)((samplesPerPoint >> 24) & 0xFF);

         // The single-sweep flag is a full byte of 0xFF or 0x00, not 1 or 0.
         if (singleSweep)
            Data[16] = (0xFF);
         else
            Data[16] = (0x00);

         bool bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.DATA_FIFO, ref Data, ref ByteCount);

         if (bSuccess == true)
         {
            // The same buffer is reused for the stop frequency. Only its first 4 bytes are sent,
            // so the old contents of bytes 4–16 do not matter.
            Data[0] = (byte)((stopFrequency >> 0) & 0xFF);
            Data[1] = (byte)((stopFrequency >> 8) & 0xFF);
            Data[2] = (byte)((stopFrequency >> 16) & 0xFF);
            Data[3] = (byte)((stopFrequency >> 24) & 0xFF);

            ByteCount = 4;
            bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.STOP_FREQ, ref Data, ref ByteCount);
         }
         if( isYodaBridge == true)
         {
            if (bSuccess == true)
               bSuccess = WriteMobiusMode(0);
         }

         // The cache is updated even when a write failed. Reconfigure will then resend these
         // values whether or not the device accepted them.
         StartFrequency = startFrequency;
         StopFrequency = stopFrequency;
         FrequencyStep = frequencyStep;
         SamplesPerPoint = samplesPerPoint;
         IsSingleSweep = singleSweep;
         TotalNumberOfPoints = numberOfPoints;

         return bSuccess;
      }

      /// <summary>
      /// This overload sends the same frequency block and stop frequency. It then writes
      /// MOBIUS_MODE as 1 or 0 from bMobius, whatever the value of isYodaBridge.
      /// </summary>
      public bool WriteConfiguration(
         UInt32 startFrequency,
         UInt32 stopFrequency,
         UInt32 frequencyStep,
         UInt32 numberOfPoints,
         UInt32 samplesPerPoint,
         bool singleSweep, bool bMobius)
      {
         int ByteCount = 17;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)((startFrequency >> 0) & 0xFF);
         Data[1] = (byte)((startFrequency >> 8) & 0xFF);
         Data[2] = (byte)((startFrequency >> 16) & 0xFF);
         Data[3] = (byte)((startFrequency >> 24) & 0xFF);

         Data[4] = (byte)((frequencyStep >> 0) & 0xFF);
         Data[5] = (byte)((frequencyStep >> 8) & 0xFF);
         Data[6] = (byte)((frequencyStep >> 16) & 0xFF);
         Data[7] = (byte)((frequencyStep >> 24) & 0xFF);

         Data[8] = (byte)((numberOfPoints >> 0) & 0xFF);
         Data[9] = (byte)((numberOfPoints >> 8) & 0xFF);
         Data[10] = (byte)((numberOfPoints >> 16) & 0xFF);
         Data[11] = (byte)((numberOfPoints >> 24) & 0xFF);

         Data[12] = (byte)((samplesPerPoint >> 0) & 0xFF);
         Data[13] = (byte)((samplesPerPoint >> 8) & 0xFF);
         Data[14] = (byte)((samplesPerPoint >> 16) & 0xFF);
         Data[15] = (byte)((samplesPerPoint >> 24) & 0xFF);

         if (singleSweep)
            Data[16] = (0xFF);
         else
            Data[16] = (0x00);

         bool bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.DATA_FIFO, ref Data, ref ByteCount);

         if (bSuccess == true)
         {
            Data[0] = (byte)((stopFrequency >> 0) & 0xFF);
            Data[1] = (byte)((stopFrequency >> 8) & 0xFF);
            Data[2] = (byte)((stopFrequency >> 16) & 0xFF);
            Data[3] = (byte)((stopFrequency >> 24) & 0xFF);

            ByteCount = 4;
            bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.STOP_FREQ, ref Data, ref ByteCount);
         }
         if (bSuccess == true)
         {
            if (bMobius == true)
               Data[0] = 1;
            else 
               Data[0] = 0;

            ByteCount = 1;
            bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.MOBIUS_MODE, ref Data, ref ByteCount);
         }

         StartFrequency = startFrequency;
         StopFrequency = stopFrequency;
         FrequencyStep = frequencyStep;
         SamplesPerPoint = samplesPerPoint;
         IsSingleSweep = singleSweep;
         TotalNumberOfPoints = numberOfPoints;

         return bSuccess;
      }

      /// <summary>
      /// The settings are resent from the cache, with only the sample count and the single-sweep
      /// flag changed. Before any nonzero configuration has been stored it sends nothing and
      /// returns true.
      /// </summary>
      public bool Reconfigure( uint samplesPerPoint, bool singleSweep )
      {
         if( StartFrequency == 0 || StopFrequency == 0 || FrequencyStep == 0 )
            return true;

         ResetUSBFifos();
         // A sample count of 0 keeps the previous value, so the device never receives zero samples
         // per point from this path.
         if (samplesPerPoint >= 1)
            SamplesPerPoint = samplesPerPoint;
         IsSingleSweep = singleSweep;

         // The cached values are passed to WriteConfiguration, which stores them again along with
         // the new sample count.
         bool retval = WriteConfiguration(StartFrequency, StopFrequency, FrequencyStep, TotalNumberOfPoints, SamplesPerPoint, singleSweep );
         return retval;
      }
      #region Output power level
      /// <summary>
      /// Each value is sent as its low 16 bits, low byte first, in 6 bytes at OUTPUT_ATTENUATION.
      /// For example, LfLvlDac = 1023 (0x03FF) becomes 0xFF, 0x03 in bytes 4 and 5. Higher bits are
      /// dropped.
      /// </summary>
      public bool WriteOutputAttenuation(UInt32 AttenValA, UInt32 AttenValB, UInt32 LfLvlDac)
      {
         int ByteCount = 6;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)((AttenValA >> 0) & 0xFF);
         Data[1] = (byte)((AttenValA >> 8) & 0xFF);
         Data[2] = (byte)((AttenValB >> 0) & 0xFF);
         Data[3] = (byte)((AttenValB >> 8) & 0xFF);
         Data[4] = (byte)((LfLvlDac >> 0) & 0xFF);
         Data[5] = (byte)((LfLvlDac >> 8) & 0xFF);

         bool bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.OUTPUT_ATTENUATION, ref Data, ref ByteCount);
         return bSuccess;
      }

      /// <summary>
      /// Only the low byte of Level is sent, so 256 would arrive as 0.
      /// </summary>
      public bool WriteOutputLevel(UInt32 Level)
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)((Level >> 0) & 0xFF);

         bool bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.OUTPUT_POWER_LEVEL, ref Data, ref ByteCount);
         return bSuccess;
      }

      #endregion Output power level


      /// <summary>
      /// The two bytes at FIRMWARE_VERSION become the two version numbers, first byte first. If the
      /// read fails, both are set to 0.
      /// </summary>
      public bool GetVersionNumbers(ref int USBVersion, ref int rainbowVersion)
      {
         byte[] Data = new byte[2];

         bool bSuccess = ReadUSBData((ushort)WindriverConstants.FIRMWARE_VERSION, ref Data, 2);
         if (bSuccess == true)
         {
            USBVersion = Data[0];
            rainbowVersion = Data[1];
         }
         else
         {
            USBVersion = 0;
            rainbowVersion = 0;
         }
         // The cached versions are overwritten on every call, including with zeros after a failed
         // read.
         NiosVersion = USBVersion;
         FpgaVersion = rainbowVersion;
         return bSuccess;
      }

      /// <summary>
      /// The correction table is requested with a one-byte command message, then read with
      /// IsMeasureData set to 0. The raw bytes are copied into the caller's struct in memory order.
      /// </summary>
      public unsafe bool GetRefChannelIFGainCorrections(ref VesuviusSerializedCalData.KFactorGainStruct KFGains)
      {
         VesuviusSerializedCalData SerCalData = new VesuviusSerializedCalData();

         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];
         Data[0] = 19;
         // The outcome of this write is replaced below by the outcome of the read, so a failed
         // request shows up only if the read also fails.
         bool bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);

         int NumBytes = SerCalData.NumKGainBytes;
         byte[] myData = new byte[NumBytes];
         // NumBytes is passed by reference, so the driver may change it. The copy below uses the
         // value left in NumBytes after the call.
         if (WD_Vesuvius_Get_Data(DeviceIdx, ref myData[0], ref NumBytes, 0) != WD_Vesuvius_RetType.WD_VESUVIUS_STATUS_OK)
            bSuccess = false;
         else
            bSuccess = true;
		 if( bSuccess )
         {
            // The struct is pinned and filled byte by byte. The copy assumes the struct is at
            // least NumBytes bytes long, because nothing here checks its size.
            fixed (VesuviusSerializedCalData.KFactorGainStruct* pTemp = &KFGains)
            {
               byte* pStructParser = (Byte*)pTemp;
               for( int n = 0; n < NumBytes; ++n  )
                  *pStructParser++ = myData[n];
            }
         }
         return bSuccess;
	  }

      /// <summary>
      /// The firmware is told to sample the sensor, then the method spins until the device is no
      /// longer busy. It then reads the 16-bit reading at TEMP_LOW, low byte first. On failure
      /// TemperatureReading is left unchanged.
      /// </summary>
      public bool GetHardwareTemperature(ref Int16 TemperatureReading)
      {
         byte[] Data = new byte[2];
         bool bSuccess = UpdateTemperatureSensorValue();
         // This wait runs even if the update command failed. It ends when Busy reads zero or the
         // busy read itself fails.
         do
         {
         } while (Busy() == true);

         if (bSuccess == true)
         {
            bSuccess = ReadUSBData((ushort)WindriverConstants.TEMP_LOW, ref Data, 2);
            if (bSuccess == true)
            {
               // The two bytes form a signed value. For example, bytes 0x10, 0xFF give 0xFF10,
               // which is -240 as an Int16.
               TemperatureReading = (Int16)((Int16)Data[0] + (((Int16)Data[1]) << 8));
            }
         }
         return bSuccess;
      }

      /// <summary>
      /// Reads go through the HDevice property, so the connect attempt in its getter runs before
      /// every read.
      /// </summary>
      private bool ReadUSBData(ushort address, ref byte[] Data, int numberOfBytes)
      {
         bool bSuccess = USBRead(HDevice, address, ref Data, numberOfBytes);
         return bSuccess;
      }

      /// <summary>
      /// This is a public register write used by SetSHDwell and SetPreLockDetectDelay.
      /// numberOfBytes sets how many consecutive addresses starting at address are written.
      /// </summary>
      public bool WriteUSBData(ushort address, ref byte[] Data, ref int numberOfBytes)
      {
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, address, ref Data, ref numberOfBytes);
         return bSuccess;
      }

      public void StartCollection()
      {
      }

      public void StopCollection()
      {
         StopSweep();
      }

      /// <summary>
      /// The sweep flag is set even if the start command fails, and the method then yields for 1 ms
      /// before returning.
      /// </summary>
      public bool StartSweep()
      {
         bool bSuccess = StartListSweep();
         isSweeping = true;
         Thread.Sleep(1);
         return bSuccess;
      }

      /// <summary>
      /// A single NEW_PROG_LIST command byte starts the sweep. It goes as an ISR message to address
      /// 0, like the other command methods.
      /// </summary>
      public bool StartListSweep()
      {
         int NumBytes = 1;
         byte[] Data = new byte[NumBytes];
         Data[0] = (byte)WindriverConstants.NEW_PROG_LIST;
         bool Result = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref NumBytes);

         return Result;
      }

      /// <summary>
      /// The sweep flag is cleared before the STOP command is sent. The method then spins until the
      /// device is no longer busy or the busy read fails.
      /// </summary>
      public bool StopSweep()
      {
         bool bSuccess = true;
         IsSweeping = false;
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];
         Data[0] = (Byte)WindriverConstants.STOP;
         bSuccess = USBWrite( HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount );
         do
         {
         } while (Busy() == true);
         return bSuccess;
      }

      /// <summary>
      /// The command methods from here down send one command byte and return the result of that
      /// write. Callers that need the firmware to finish poll Busy afterwards, as StopSweep and
      /// GetHardwareTemperature do.
      /// </summary>
      public bool StartVCOCal()
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];
         Data[0] = (byte)WindriverConstants.VCOCAL;
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         return bSuccess;
      }

      public bool StartReferenceChannelIFGainCal()
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];
         Data[0] = (byte)WindriverConstants.REF_CORRECTION;
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         return bSuccess;
      }

      /// <summary>
      /// The handshake order matters: wait for any bulk transfer to finish, clear buffer-full,
      /// raise the wait flag, send the prepare message, wait for the firmware to drop the wait flag
      /// and leave busy, then send the table. Sending the table before the firmware clears the wait
      /// flag would race its preparation. The method returns false if any of the writes fails.
      /// </summary>
      public bool SendFlatPowerCal(ref byte[] Data, ref int NumberOfBytes)
      {
         do
         {
         } while (BulkTransferInProgress() == true);

         bool bSuccess = WriteBufferFull(0);
         bSuccess &= WriteWaitFlag(1);
         bSuccess &= PrepareForFlatPowerCalibrationValues();
         do
         {  // Burns CPU while we wait...
         } while (WaitFlag() == true);
         do
         {  // Burns CPU while we wait...
         } while (Busy() == true);
         bSuccess &= WriteSettingData(ref Data, ref NumberOfBytes);
         do
         {
         } while (BulkTransferInProgress() == true);
         return bSuccess;
      }

      /// <summary>
      /// The current local time is packed into the time-stamp struct and its raw bytes are uploaded
      /// with the same handshake as the flat-power table.
      /// </summary>
      public unsafe bool UpdateDateTimeStamp()
      {
         VesuviusSerializedCalData.TIME_STAMP_STRUCT TimeStamp;
         DateTime mydatetime = DateTime.Now;
         TimeStamp.Year = (uint)mydatetime.Year;
         TimeStamp.Month = (uint)mydatetime.Month;
         TimeStamp.Date = (uint)mydatetime.Day;
         TimeStamp.Minute = (uint)mydatetime.Minute;
         TimeStamp.Hour = (uint)mydatetime.Hour;
         TimeStamp.Second = (uint)mydatetime.Second;
         // The buffer size is the unmanaged size of the struct, so every byte of its memory layout
         // is sent, including any padding.
         int nsize = sizeof(VesuviusSerializedCalData.TIME_STAMP_STRUCT);
         byte[] Data = new byte[nsize];
         byte* pStructParser = (byte*)(&TimeStamp);
         for (int n = 0; n < nsize; ++n)
         {
            Data[n] = *(pStructParser + n);
         }

         // This uses the same handshake as SendFlatPowerCal, and also returns false if any of the
         // writes fails.
         do
         {
         } while (BulkTransferInProgress() == true);

         bool bSuccess = WriteBufferFull(0);
         bSuccess &= WriteWaitFlag(1);
         bSuccess &= PrepareForTimeStamp();
         do
         {  // Burns CPU while we wait...
         } while (WaitFlag() == true);
         do
         {  // Burns CPU while we wait...
         } while (Busy() == true);
         bSuccess &= WriteSettingData(ref Data, ref nsize);
         do
         {
         } while (BulkTransferInProgress() == true);
         return bSuccess;
      }

      public bool SetSingleFrequency()
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)WindriverConstants.SET_SINGLE_FREQ;
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         return bSuccess;
      }

      public bool GetSingleReading()
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)WindriverConstants.SINGLE_READING;
         bool bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         return bSuccess;
      }

      /// <summary>
      /// This sets the one-byte MOBIUS_MODE register. WriteConfiguration calls it with 0 when
      /// isYodaBridge is true.
      /// </summary>
      public bool WriteMobiusMode(byte realtimeMode)
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = realtimeMode;
         bool bSucess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.MOBIUS_MODE, ref Data, ref ByteCount);
         return bSucess;
      }

      public bool ProgramDebugValues()
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)WindriverConstants.DEBUG_OUTPUT;
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         return bSuccess;
      }

      public bool ProgramOutputValues()
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)WindriverConstants.OUTPUT_VALUES;
         bool bSucess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         return bSucess;
      }

      public bool UpdateVoltageMonitorValues()
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)WindriverConstants.POWER_LEVEL_CAL;
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         return bSuccess;
      }

      public bool UpdateTemperatureSensorValue()
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)WindriverConstants.TEMP_SENSOR;
         bool bSuccess = USBWrite(HDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         return bSuccess;
      }

      public bool ResetUSBFifos()
      {
         return true;
      }

      /// <summary>
      /// A failed read counts as not busy, so loops that wait on Busy end when reads fail instead
      /// of hanging.
      /// </summary>
      public bool Busy()
      {
         byte[] Data = new byte[1];

         if (USBRead(HDevice, (ushort)WindriverConstants.BUSY, ref Data, 1) == true && (Data[0] != (byte)0))
            return true;
         else
            return false;
      }

      /// <summary>
      /// This follows the same rule as Busy: a read failure returns false, so the wait loops around
      /// bulk uploads end rather than spin forever.
      /// </summary>
      public bool BulkTransferInProgress()
      {
         byte[] Data = new byte[1];

         if (USBRead(hDevice, (ushort)WindriverConstants.BULK_ENDPOINT_IN_PROGRESS, ref Data, 1) == true && (Data[0] != (byte)0))
            return true;
         else
            return false;
      }

      private bool ResetMobiusUSB(byte resetType)
      {
         return true;
      }

      public bool PrepareForFreqListSend()
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)WindriverConstants.NEG_IF_CAL;
         bool bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         return bSuccess;
      }

      public bool DownloadUSBFirmware()
      {
         return true;
      }

      public bool ReadBlockFromHEXFile(StreamReader Firmware, ref int startAddress, ref byte[] BlockBuffer, ref int myNumBytes)
      {
         return true;       
      }

      #region FrequenecyData
      /// <summary>
      /// The setter takes the lock through the accessLock field rather than the AccessLock
      /// property, so it relies on the constructor having created the lock object.
      /// </summary>
      public uint PacketSize
      {
         set
         {
            lock (accessLock) { packetSize = value; }
         }
      }

      /// <summary>
      /// WriteGainMode sends these output levels through WriteOutputLevel as one-byte values.
      /// </summary>
      private const uint OUTPUT_POWER_HIGH = 1;
      private const uint OUTPUT_POWER_LOW = 2;
      private const uint OUTPUT_POWER_MEDIUM = 3;
      private const uint NORMAL_GAIN_SETTING = 0;
      private const uint SENSITIVE_GAIN_SETTING = 1;
      private const uint CAL_MODE_NONE = 0;
      private const uint CAL_MODE_NORMAL = 1;
      private const uint CAL_MODE_SENSITIVE = 2;
      private const uint CAL_MODE_QDATA = 3;
      private const int NUM_BYTES_TO_GET_AT_ONE_TIME = 512;

      /// <summary>
      /// This holds the shared object created by Instance.
      /// </summary>
      static DataFilter instance = null;
      private static VesuviusSerializedCalData FPDataCls = new VesuviusSerializedCalData();
      private IntPtr hDevice;

      /// <summary>
      /// Every register read and write holds this lock, which keeps each multi-byte transfer
      /// together.
      /// </summary>
      private Object accessLock;

      private bool isSweeping;

      private bool isYodaBridge;

      private string LastLine = string.Empty;

      /// <summary>
      /// These cached sweep settings are written by both WriteConfiguration overloads and read back
      /// by Reconfigure.
      /// </summary>
      private UInt32 TotalNumberOfPoints;
      private UInt32 packetSize;
      private UInt32 SamplesPerPoint;
      private UInt32 StartFrequency;
      private UInt32 StopFrequency;
      private UInt32 FrequencyStep;
      private bool IsSingleSweep;

      /// <summary>
      /// This is set only when WriteMeasurementType succeeds.
      /// </summary>
      private MEASUREMENT_DIRECTION MeasurementType;
      private int NiosVersion;
      private int FpgaVersion;

      private int NumDevices;   // Number of Devices Discovered
      private UInt32 DeviceIdx; // Abridged Index to Device (0= Mobius, 1=Yoda)

      #endregion FrequenecyData

      #region Unmanaged Methods
      #region  Structures and Constants

      /// <summary>
      /// This is declared as a class, so DeviceIoControl receives it by reference. Pack = 1 places
      /// the fields back to back.
      /// </summary>
      [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
      private class OVERLAPPED
      {
         public uint Internal;
         public uint InternalHigh;
         public uint Offset;
         public uint OffsetHigh;
         public IntPtr hEvent;
      }

      // ANCHOR DOWNLOAD STRUCT


      [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
      private struct ANCHOR_DOWNLOAD_CONTROL
      {
         /// <summary>
         /// Pack = 1 in these structs removes padding, so field order and types alone fix the byte
         /// layout.
         /// </summary>
         public ushort Offset;
      };

      // BULK TRANSFER STRUCT      
      [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
      private struct BULK_TRANSFER_CONTROL
      {
         public uint pipeNum;
      }

      // VENDOR_OR_CLASS_REQUEST
      [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
      private struct VENDOR_OR_CLASS_REQUEST_CONTROL
      {
         /// <summary>
         /// DummyVal keeps value and index on even offsets within the packed layout.
         /// </summary>
         public byte direction;
         public byte requestType;
         public byte recepient;
         public byte requestTypeReservedBits;
         public byte request;
         public byte DummyVal;
         public ushort value;
         public ushort index;
      };
      // VENDOR_REQUEST_IN
      [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
      private struct VENDOR_REQUEST_IN
      {
         public byte bRequest;
         public byte DummyVal;
         public ushort wValue;
         public ushort wIndex;
         public ushort wLength;
         public byte direction;
         public byte bData;

      };

      /// <summary>
      /// The driver takes these codes as the request mode of a byte transfer. Register reads and
      /// writes use REQUEST_REGISTER_RAM, and command bytes use REQUEST_ISR_MESSAGE at address 0.
      /// </summary>
      public enum WD_Vesuvius_Request_Mode : int
      {
         /// <summary>
         /// These values are the request codes passed to the driver.
         /// </summary>
         REQUEST_REGISTER_RAM = (0xFE),
         REQUEST_ISR_MESSAGE = (0xFD),
         REQUEST_OTHER = (0xFC)
      };

      // Mobius Info on Device Connected         
      [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
      struct WD_Vesuvius_Device_Info
      {
         //Opaque data uniquely identifying a specific board (used also internally by the API)
         public uint dwUniqueId;
         /// <summary>
         /// The driver fills these fields in this order. With Pack = 4 every uint starts on a
         /// 4-byte boundary.
         /// </summary>
         public uint dwSerialNumber;
         public uint dwGeographicalAddr;

         // Vital Product Data (VPD)
         public uint dwVendorId;
         public uint dwSubsystemVendorId;
         public uint dwDeviceId;
         public uint dwSubsystemDeviceId;
         public uint dw_PciVer;

         // PCIe Bus/Slot/Function Addr
         public uint dwBus;
         public uint dwSlot;
         public uint dwFunction;

         // Interrupt info
         public uint dwMsiID;
         // Base-Address Registers (BAR)
         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 6)]
         public uint[] dwPciBarAddr;
         /// <summary>
         /// ByValArray with SizeConst = 6 marshals each array as 6 inline uints, not as a pointer.
         /// </summary>
         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 6)]
         public uint[] dwPciBarSize;

         // Link Speed & Throughput
         public uint dwMaxTransferRate;
         public uint dwTransferRate;
         public uint dwMaxLinkWidth;
         public uint dwLinkWidth;

         // FPGA Firmware Version
         public uint dwFirmwareRev;                   // Major Revision
         public uint dwOldestCompatibleFwRev;         // Minor Revision

         // FPGA Fabric Version
         public uint dwFPGARev;                       // Major Revision
         public uint dwOldestCompatibleFpgaRev;       // Minor Revision

         // Analog Hardware Version
         public uint dwHardwareRev;                   // Major Revision
         public uint dwOldestCompatibleHwRev;         // Minor Revision

         // Factory Calibration Version
         public uint dwCalRev;                        // Major Revision
         public uint dwOldestCompatibleCalRev;        // Minor Revision
      }
      #endregion Structures and Constants
      private bool FX2Reset(IntPtr HDevice, byte resetType)
      {
         return true;
      }

      // Method to set the test data
      private bool USBWrite(IntPtr HDevice, byte myRequest, ushort Address, ref byte[] Data, ref int numBytes)
      {
         bool bSuccess = false;
         
         // Set the out packets
         lock (AccessLock)
         {
            // Each byte goes out as its own driver call, to Address + indx. A multi-byte value
            // therefore occupies consecutive register addresses, low byte first. bSuccess is true
            // only if every byte is written: a failed byte is not undone by a later one. With
            // numBytes of 0 no call is made and the result is false.
            for (int indx = 0; indx < numBytes; ++indx)
            {
               // Address is a ushort but the addition is done as an int. Writing past 0xFFFF
               // therefore continues at 0x10000 rather than wrapping to 0.
               if (WD_Vesuvius_Write_Byte(DeviceIdx, (WD_Vesuvius_Request_Mode)myRequest, (UInt32)(Address + indx), ref Data[indx]) != WD_Vesuvius_RetType.WD_VESUVIUS_STATUS_OK)
                  bSuccess = false;
               else if (indx == 0)
                  bSuccess = true;
            }
         }
         
         return bSuccess;
      }

      // Method to read the test data
      private bool USBRead(IntPtr HDevice, ushort Address, ref byte[] Data, int numBytes)
      {
         bool bSuccess = false;
         
         lock (AccessLock)
         {
            // Reads byte by byte from consecutive addresses. As with USBWrite, the result is true
            // only if every byte is read, and numBytes of 0 returns false. Data must hold at least
            // numBytes elements, or indexing throws.
            for( int indx = 0; indx < numBytes; ++indx )
            {
               // Every read uses the register request mode, whatever area is being read.
               if (WD_Vesuvius_Read_Byte(DeviceIdx, WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (UInt32)(Address + indx), ref Data[indx]) != WD_Vesuvius_RetType.WD_VESUVIUS_STATUS_OK)
                  bSuccess = false;
               else if (indx == 0)
                  bSuccess = true;
            }
         }
         
         return bSuccess;
      }

      private bool USBFirmwareDownload(IntPtr HDevice, int startAddress, ref byte[] Data, ref int numBytes)
      {
         return true;
      }

      private bool USBBulkRead(IntPtr HDevice, ref byte[] Data, ref int numBytes)
      {
         return true;
      }

      private bool USBBulkWrite(IntPtr hDevice, ref byte[] Data, ref int NumBytesToWrite)
      {
         return true;
      }
      #endregion Unmanaged Methods
      #region Windriver Imports

      /// <summary>
      /// STATUS_OK is the first member and so equals 0. Every call site treats any other value as
      /// failure.
      /// </summary>
      private enum WD_Vesuvius_RetType : int
      {
         WD_VESUVIUS_STATUS_OK,
         WD_VESUVIUS_NO_WD_HANDLE,
         WD_VESUVIUS_NO_LICENSE,
         WD_VESUVIUS_VERSION_ERR,
         WD_VESUVIUS_SCAN_CARDS_ERR,
         WD_VESUVIUS_FOUND_NO_CARDS,
         WD_VESUVIUS_NOT_ALLOCATE_MEM,
         WD_VESUVIUS_NOT_REG_CARD,
         WD_VESUVIUS_NOT_DETECT_CARD_ITEMS,
         WD_VESUVIUS_GET_DEV_INFO_ERR,
         WD_VESUVIUS_ACCESS_INTERRUPT_ERR,
         WD_VESUVIUS_READ_ERR,
         WD_VESUVIUS_WRITE_ERR,
      };

      // Kernel Plugin DLL Imports
      [DllImport("Vesuvius_DLL_Driver.dll")]
      private static extern WD_Vesuvius_RetType WD_Vesuvius_EnumerateDevices(out int NumDevices);

      /// <summary>
      /// RegisterDevice is called in Instance after a successful GetDeviceInfo, and
      /// UnRegisterDevice is called from the finalizer.
      /// </summary>
      [DllImport("Vesuvius_DLL_Driver.dll")]
      private static extern WD_Vesuvius_RetType WD_Vesuvius_RegisterDevice(UInt32 idx);

      [DllImport("Vesuvius_DLL_Driver.dll")]
      private static extern WD_Vesuvius_RetType WD_Vesuvius_UnRegisterDevice(UInt32 idx);

      // Enumerate the Connected Mobius (or Yoda) Devices and retrieve their info based on the index passed in
      [DllImport("Vesuvius_DLL_Driver.dll")]
      private static extern WD_Vesuvius_RetType WD_Vesuvius_GetDeviceInfo(UInt32 idx, out WD_Vesuvius_Device_Info DeviceInfo);

      [DllImport("Vesuvius_DLL_Driver.dll")]
      private static extern WD_Vesuvius_RetType WD_Vesuvius_Write_Byte(UInt32 idx, WD_Vesuvius_Request_Mode requestMode, UInt32 addr, ref byte data);

      [DllImport("Vesuvius_DLL_Driver.dll")]
      private static extern WD_Vesuvius_RetType WD_Vesuvius_Read_Byte(UInt32 idx, WD_Vesuvius_Request_Mode requestMode, UInt32 addr, ref byte data);

      /// <summary>
      /// The last argument selects the data kind. GetMeasurementData passes 1, and the
      /// gain-correction read passes 0.
      /// </summary>
      [DllImport("Vesuvius_DLL_Driver.dll")]
      private static extern WD_Vesuvius_RetType WD_Vesuvius_Get_Data(UInt32 idx, ref byte data, ref int numBytes, UInt32 IsMeasureData);

      /// <summary>
      /// The driver reads numBytes bytes from the first array element passed by reference, so the
      /// array must hold at least that many.
      /// </summary>
      [DllImport("Vesuvius_DLL_Driver.dll")]
      private static extern WD_Vesuvius_RetType WD_Vesuvius_Send_Data(UInt32 idx, ref byte data, UInt32 numBytes);
      #endregion Windriver Imports
      #region Win32 API Imports
      /// <summary>
      /// These Win32 imports declare file-handle and device-control entry points for the
      /// handle-based path.
      /// </summary>
      [DllImport("kernel32.dll", SetLastError = true)]
      private static extern IntPtr CreateFile(byte[] filename, [MarshalAs(UnmanagedType.U4)] FileAccess fAccess,
         [MarshalAs(UnmanagedType.U4)] FileShare fShare, int securityAttributes, [MarshalAs(UnmanagedType.U4)] FileMode fMode, int flags, IntPtr template);

      [DllImport("kernel32.dll", SetLastError = true)]
      private static extern bool CloseHandle(IntPtr hObject);

      [DllImport("kernel32.dll", SetLastError = true)]
      private static extern bool DeviceIoControl(IntPtr HDevice, uint IoControlCode, byte[] InBuffer, int InBufSize, byte[] OutBuffer, int OutBufSize, ref int BytesReturned, OVERLAPPED OverLapped);
      #endregion Win32 API Imports

      #region DataMethods

      /// <summary>
      /// Measurement data is fetched with IsMeasureData set to 1. numberOfBytes may be changed by
      /// the driver. Data must not be empty, because Data[0] is taken by reference.
      /// </summary>
      private bool GetMeasurementData(ref byte[] Data, ref int numberOfBytes)
      {
         bool bSuccess = false;
         if (WD_Vesuvius_Get_Data( DeviceIdx, ref Data[0], ref numberOfBytes, 1 ) != WD_Vesuvius_RetType.WD_VESUVIUS_STATUS_OK)
            bSuccess = false;
         else
            bSuccess = true;

         return bSuccess;
      }

      /// <summary>
      /// The whole buffer is handed to the driver in one call rather than byte by byte. An empty
      /// array throws when Data[0] is taken by reference.
      /// </summary>
      public bool WriteSettingData(ref byte[] Data, ref int NumberOfBytes )
      {
         bool bSuccess = false;
         if (WD_Vesuvius_Send_Data( DeviceIdx, ref Data[0], (UInt32)NumberOfBytes ) != WD_Vesuvius_RetType.WD_VESUVIUS_STATUS_OK)
            bSuccess = false;
         else
            bSuccess = true;
         
         return bSuccess;
      }

      public bool SetSHDwell(int DwellTime_us)
      {
         int NumBytes = 2;
         byte[] Data = new byte[NumBytes];

         // The dwell is clamped to 0..65535 before conversion, so Convert.ToUInt16 cannot throw.
         // For example, 70000 becomes 65535 (bytes 0xFF, 0xFF) and -5 becomes 0.
         UInt16 val = System.Convert.ToUInt16(Math.Min(Math.Max(DwellTime_us, 0), 0xffff));
         if (val < 0)
            val = 0;
         if (val > 0xffff)
            val = 0xffff;
         Data[0] = (byte)((val) & 0xff);
         Data[1] = (byte)((val >> 8) & 0xff);
         
         bool Result = WriteUSBData((ushort)WindriverConstants.SH_WAIT, ref Data, ref NumBytes);

         return Result;

      }

      public bool SetPreLockDetectDelay(int DwellTime_us)
      {
         int NumBytes = 2;
         byte[] Data = new byte[NumBytes];

         UInt16 val = System.Convert.ToUInt16(Math.Min(Math.Max(DwellTime_us, 0), 0xffff));
         // Unlike the dwell, this delay is raised to at least 1, so an input of 0 or below is sent
         // as 1.
         if (val < 1)
            val = 1;
         if (val > 0xffff)
            val = 0xffff;
         Data[0] = (byte)(val & 0xff);
         Data[1] = (byte)((val >> 8) & 0xff);
         
         bool Result = WriteUSBData((ushort)WindriverConstants.LOCK_DETECT_DELAY, ref Data, ref NumBytes);

         return Result;

      }


      /// <summary>
      /// This command tells the firmware to expect the flat-power table. SendFlatPowerCal sends it
      /// between raising the wait flag and polling for it to clear.
      /// </summary>
      public bool PrepareForFlatPowerCalibrationValues()
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = (Byte)WindriverConstants.SEND_PWR_LVL_CAL_VALUES;
         bool bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         return bSuccess;
      }

      public bool PrepareForTimeStamp()
      {
         int ByteCount = 1;
         byte[] Data = new byte[ByteCount];

         Data[0] = (Byte)WindriverConstants.SET_TIME_STAMP;
         bool bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         return bSuccess;
      }

      /// <summary>
      /// The serial number is written as 4 bytes, low byte first, at SERIAL_NUMBER. The SETCALNUM
      /// command is sent only if that write succeeded, so the firmware never acts on a partly
      /// written number through this path.
      /// </summary>
      public bool SendSerialNumber(UInt32 number)
      {
         int ByteCount = 4;
         byte[] Data = new byte[ByteCount];

         Data[0] = (byte)((number) & 0xff);
         Data[1] = (byte)((number >> 8) & 0xff);
         Data[2] = (byte)((number >> 16) & 0xff);
         Data[3] = (byte)((number >> 24) & 0xff);
        
         bool bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_REGISTER_RAM, (ushort)WindriverConstants.SERIAL_NUMBER, ref Data, ref ByteCount);
         if (bSuccess == true)
         {
            // The buffer is reused for the one-byte command, and ByteCount is cut to 1 so that
            // only Data[0] is sent.
            ByteCount = 1;
            Data[0] = (Byte)WindriverConstants.SETCALNUM;
            bSuccess = USBWrite(hDevice, (byte)WD_Vesuvius_Request_Mode.REQUEST_ISR_MESSAGE, 0, ref Data, ref ByteCount);
         }
         return bSuccess;
      }
      #endregion DataMethods
   };
}
