using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using CalibrationLibrary;

namespace CalibrationApplication
{
    /// <summary>
    /// Holds Flat Output Power Calibration data, used to correct/calibrate power across the frequency space.
    /// Serializable so the NI-VNA software can read required parameters.
    /// </summary>
    public class FlatPwrCalData
    {
        #region Internal Enumerables...
        /// <summary>
        /// Defines the total number of flat power levels in the instrument.
        /// </summary>
        public enum PwrLvlType
        {
            FLATPWR_H,
            FLATPWR_L,
            FLATPWR_M,
            MAX_PWR_LEVEL_COUNT
        }
        #endregion

        /// <summary>
        /// Defines the total number of frequency points to cover over the entire frequency range.
        /// </summary>
        public const int MAX_FLATPWRCAL_FREQ_POINTS = 100;

        /// <summary>
        /// Defines the total number of flat power values to provide per frequency.
        /// </summary>
        public const int MAX_FLAT_PWR_COUNT = 20;

        // defines bytes per type 
        private const int SIZEOF_PwrPoints_VAR = 4; //per byte is 0x00, then truncated. Native structure is bigger.
        /// <summary>
        /// Sizes in bytes: target power 2*20 = 40, power 2*20*100 = 4000, attenuation 2*20*100 =
        /// 4000. One parameter block is 4+40+4000+4000 = 8044.
        /// </summary>
        private const int SIZEOF_TARGETPWR_ARRAY = ( sizeof(short) * MAX_FLAT_PWR_COUNT );   
        private const int SIZEOF_PWR_ARRAY = ( sizeof(short) * MAX_FLAT_PWR_COUNT * MAX_FLATPWRCAL_FREQ_POINTS);
        private const int SIZEOF_ATTEN_ARRAY = ( sizeof(ushort) * MAX_FLAT_PWR_COUNT * MAX_FLATPWRCAL_FREQ_POINTS);
        /// <summary>
        /// SIZEOF_PwrPoints_VAR counts the PwrPoints byte plus its three padding bytes.
        /// </summary>
        private const int SIZEOF_FLATPWRCAL_PARAM_STRUCT = ( SIZEOF_PwrPoints_VAR + SIZEOF_TARGETPWR_ARRAY + SIZEOF_PWR_ARRAY + SIZEOF_ATTEN_ARRAY );

        private const int SIZEOF_TimeStamp_VAR = 24;

        private const int SIZEOF_FreqPoints_VAR = 4;  //Native is bigger. assigned as word per PXIVNA_FLATPWRCAL_TYPE.
        private const int SIZEOF_FREQ_ARRAY = ( sizeof(uint) * MAX_FLATPWRCAL_FREQ_POINTS );
 
        //including padding required by padding1 (after PwrPoints) and Padding2 (end of structure)...
        private const int SIZEOF_FLATPWRCAL_PARAM_ARRAY = ( SIZEOF_FLATPWRCAL_PARAM_STRUCT * (int)PwrLvlType.MAX_PWR_LEVEL_COUNT);  

        private const int SIZEOF_TempSensorAndCheckSum = 16; // includes 2 shorts = 2 for padding
        /// <summary>
        /// 24 + 4 + 400 + 3*8044 + 16 = 24576 bytes. This is the buffer size for
        /// BruteForceSerialize and the byte count passed to VesuviusSerializedCalData.
        /// </summary>
        private const int SIZEOF_FlatPwrCalStruct = ( SIZEOF_TimeStamp_VAR + SIZEOF_FreqPoints_VAR + SIZEOF_FREQ_ARRAY+ SIZEOF_FLATPWRCAL_PARAM_ARRAY + SIZEOF_TempSensorAndCheckSum );

        /// <summary>
        /// Structure containing forward output power calibration and temperature/checksum values.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FlatPwrCalStruct
        {
            public VesuviusSerializedCalData.TIME_STAMP_STRUCT time_stamp;

            public ushort FreqPoints;
            /// <summary>
            /// With Pack = 1 this field is what keeps Freq at byte offset 28, matching the 2 bytes
            /// skipped in BruteForceSerialize.
            /// </summary>
            public ushort padding1;  //needed if not using pack (=1), since structure will get padded to 4.(array or struct following is a findable array...)
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_FREQ_ARRAY)]
            public uint[] Freq;
            
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_FLATPWRCAL_PARAM_ARRAY)]
            public FlatPwrCal_Param[] PwrCal;

            public short TemperatureSensor;
            public short Padding2;

            public int Checksum;
            public int Padding3;
            public int Padding4;
        }

        /// <summary>
        /// Power Calibration/Correction structure containing the power data.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FlatPwrCal_Param
        {
            public byte PwrPoints;
            public byte padding1;
            public byte padding2;
            public byte padding3;
            
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_TARGETPWR_ARRAY)]
            public Int16[] TargetPwr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_PWR_ARRAY)]
            public Int16[] Pwr;    //FloatToPower
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_ATTEN_ARRAY)]
            public UInt16[] Atten;
        }

        #region Internal data...
        /// <summary>
        /// Object used for serialization of the flat power and thermistor values.
        /// </summary>
        public VesuviusSerializedCalData clsSerialize;

        /// <summary>
        /// Structure containing the flat power and thermistor data.
        /// </summary>
        public FlatPwrCalStruct FwdFlatPowerCal;
        #endregion

        /// <summary>
        /// Constructor. Initializes all of the arrays the structure contains.
        /// </summary>
        public FlatPwrCalData()
        {
            FwdFlatPowerCal = new FlatPwrCalStruct();
            FwdFlatPowerCal.Freq = new uint[MAX_FLATPWRCAL_FREQ_POINTS];
            // PwrCal holds one entry per PwrLvlType before MAX_PWR_LEVEL_COUNT, so three entries.
            // BruteForceSerialize writes exactly three.
            FwdFlatPowerCal.PwrCal = new FlatPwrCal_Param[(int)PwrLvlType.MAX_PWR_LEVEL_COUNT];

            // Every array has to be allocated at full size, because BruteForceSerialize reads all
            // of it without checking lengths.
            FwdFlatPowerCal.PwrCal[(int)PwrLvlType.FLATPWR_H].TargetPwr = new Int16[MAX_FLAT_PWR_COUNT];
            FwdFlatPowerCal.PwrCal[(int)PwrLvlType.FLATPWR_H].Pwr = new Int16[(MAX_FLAT_PWR_COUNT * MAX_FLATPWRCAL_FREQ_POINTS)];
            FwdFlatPowerCal.PwrCal[(int)PwrLvlType.FLATPWR_H].Atten = new UInt16[(MAX_FLAT_PWR_COUNT * MAX_FLATPWRCAL_FREQ_POINTS)];

            FwdFlatPowerCal.PwrCal[(int)PwrLvlType.FLATPWR_L].TargetPwr = new Int16[MAX_FLAT_PWR_COUNT];
            FwdFlatPowerCal.PwrCal[(int)PwrLvlType.FLATPWR_L].Pwr = new Int16[(MAX_FLAT_PWR_COUNT * MAX_FLATPWRCAL_FREQ_POINTS)];
            FwdFlatPowerCal.PwrCal[(int)PwrLvlType.FLATPWR_L].Atten = new UInt16[(MAX_FLAT_PWR_COUNT * MAX_FLATPWRCAL_FREQ_POINTS)];

            FwdFlatPowerCal.PwrCal[(int)PwrLvlType.FLATPWR_M].TargetPwr = new Int16[MAX_FLAT_PWR_COUNT];
            FwdFlatPowerCal.PwrCal[(int)PwrLvlType.FLATPWR_M].Pwr = new Int16[(MAX_FLAT_PWR_COUNT * MAX_FLATPWRCAL_FREQ_POINTS)];
            FwdFlatPowerCal.PwrCal[(int)PwrLvlType.FLATPWR_M].Atten = new UInt16[(MAX_FLAT_PWR_COUNT * MAX_FLATPWRCAL_FREQ_POINTS)];

            clsSerialize = new VesuviusSerializedCalData(SIZEOF_FlatPwrCalStruct);

        }

        /// <summary>
        /// Serializes the flat power and thermistor values.
        /// </summary>
        public void Serialize()
        {
            // The byte image is rebuilt from FwdFlatPowerCal on every call, so any change made
            // before this call is included in the file.
            clsSerialize.serializableData = BruteForceSerialize(FwdFlatPowerCal);
            clsSerialize.Serialize();
        }

        /// <summary>
        /// Deserializes the flat power and thermistor values.
        /// </summary>
        /// <returns></returns>
        public FlatPwrCalData DeSerialize()
        {
            FlatPwrCalData p = new FlatPwrCalData();
            try
            {
                // The inner DeSerialize catches its own errors and returns null, so on failure
                // this returns an object whose clsSerialize is null, not a null object.
                p.clsSerialize = this.clsSerialize.DeSerialize();
            }
            catch
            {
                p = null;
            }
            return p;
        }

        /// <summary>
        /// Writes the structure field by field at fixed offsets and does not use the marshaller.
        /// The layout is time stamp 0-23, FreqPoints 24, padding 26, Freq 28-427, three 8044-byte
        /// parameter blocks from 428, then TemperatureSensor, padding and Checksum.
        /// </summary>
        private unsafe byte[] BruteForceSerialize(FlatPwrCalStruct FPCS)
        {
            byte[] serializedStructValues = new byte[SIZEOF_FlatPwrCalStruct];
            GCHandle pinnedPacket = GCHandle.Alloc(serializedStructValues, GCHandleType.Pinned);

            fixed (Byte* ptrPacket = serializedStructValues)
            {
                Byte* ptr = ptrPacket;

                uint* dataPtr = (uint*)ptr;

                //FWDPowerCal.time_stamp...
                *dataPtr++ = FPCS.time_stamp.Year;
                *dataPtr++ = FPCS.time_stamp.Date;
                *dataPtr++ = FPCS.time_stamp.Month;
                *dataPtr++ = FPCS.time_stamp.Hour;
                *dataPtr++ = FPCS.time_stamp.Minute;
                *dataPtr = FPCS.time_stamp.Second;
                ptr += SIZEOF_TimeStamp_VAR;       //24

                //FWDPowerCal.FreqPoints
                ushort* ushortPtr = (ushort*)ptr;
                *ushortPtr = FPCS.FreqPoints;
                ptr += 2;

                //padding_1
                ptr += 2;

                //FWDPowerCal.Freq[MAX_FLATPWRCAL_FREQ_POINTS]
                dataPtr = (uint*)ptr;
                for (int count = 0; count < MAX_FLATPWRCAL_FREQ_POINTS; count++)
                {
                    *dataPtr = FPCS.Freq[count];
                    dataPtr++;
                }

                ptr += SIZEOF_FREQ_ARRAY; // (sizeof(uint) * MAX_FLATPWRCAL_FREQ_POINTS);

                
                //FWDPowerCal.PwrCal[3] consist of 3 values...
                Int16* powerPtr;
                // Each block is PwrPoints (1 byte), 3 padding bytes, 40 bytes of TargetPwr, 4000
                // bytes of Pwr and 4000 bytes of Atten.
                for (int powerLevel = 0; powerLevel < (int)PwrLvlType.MAX_PWR_LEVEL_COUNT; powerLevel++)
                {
                    *ptr = FPCS.PwrCal[powerLevel].PwrPoints;
                    ptr += 1;

                    //padding_3bytes
                    ptr += 3;
                    powerPtr = (Int16*)ptr;
                    for (int targetPwrCount = 0; targetPwrCount < MAX_FLAT_PWR_COUNT; targetPwrCount++)
                    {
                        powerPtr[targetPwrCount] = FPCS.PwrCal[powerLevel].TargetPwr[targetPwrCount];
                    }
                    ptr += SIZEOF_TARGETPWR_ARRAY; // (sizeof(Int16) * MAX_FLAT_PWR_COUNT);

                    powerPtr = (Int16*)ptr;
                    for (int pwrCount = 0; pwrCount < MAX_FLAT_PWR_COUNT; pwrCount++)
                    {
                        // Pwr and Atten are stored with the frequency index varying fastest. For
                        // example, power count 2 at frequency point 5 is source index 205.
                        for (int targetPts = 0; targetPts < MAX_FLATPWRCAL_FREQ_POINTS; targetPts++)
                        {
                            *powerPtr = FPCS.PwrCal[powerLevel].Pwr[targetPts + (pwrCount * MAX_FLATPWRCAL_FREQ_POINTS)];
                            powerPtr++;
                        }
                    }
                    ptr += SIZEOF_PWR_ARRAY;

                    ushortPtr = (ushort*)ptr;
                    for (int pwrCount = 0; pwrCount < MAX_FLAT_PWR_COUNT; pwrCount++)
                    {
                        for (int targetPts = 0; targetPts < MAX_FLATPWRCAL_FREQ_POINTS; targetPts++)
                        {
                            *ushortPtr = FPCS.PwrCal[powerLevel].Atten[targetPts + (pwrCount * MAX_FLATPWRCAL_FREQ_POINTS)];
                            ushortPtr++;
                        }
                    }
                    ptr += SIZEOF_ATTEN_ARRAY;
                }

                //FWDPowerCal.TemperatureSensor
                powerPtr = (Int16*)ptr;
                *powerPtr = FPCS.TemperatureSensor;
                ptr += 2;

                //padding2
                ptr += 2;


                //FWDPowerCal.Checksum
                int* intPtr = (int*)ptr;
                *intPtr = FPCS.Checksum;
                // The writes end at byte 24568. The last 8 bytes (Padding3, Padding4) stay zero
                // from the array allocation.
                ptr += 4;
                //...Note: have 8 bytes 
            }

            pinnedPacket.Free();
            return serializedStructValues;
        }
        /// <summary>
        /// Calculates the checksum value based on the amount of bytes used to store the power and thermistor values.
        /// </summary>
        /// <returns></returns>
        public unsafe int Calc_Checksum() 
        {
            
            // Only the 24-byte time stamp is checksummed, not the power tables.
            byte[] serializedStructValues = new byte[SIZEOF_TimeStamp_VAR];
            GCHandle pinnedPacket = GCHandle.Alloc(serializedStructValues, GCHandleType.Pinned);
            IntPtr pinnedPacketPtr = pinnedPacket.AddrOfPinnedObject();
            int* ptrPacket;

            Marshal.StructureToPtr(FwdFlatPowerCal.time_stamp, pinnedPacketPtr, false);
            ptrPacket = (int*)(void*)pinnedPacketPtr;

            // The pin is held until the sum is read, so the array cannot move under the pointer.
            int checksum = Calc_CheckSum(SIZEOF_TimeStamp_VAR, ptrPacket);
            pinnedPacket.Free();
            return checksum;
        }

        /// <summary>
        /// Sums the bytes of each 32-bit word in the given buffer.
        /// </summary>
        /// <param name="Bytesize"></param>
        /// <param name="wordPtr"></param>
        /// <returns></returns>
		private unsafe int Calc_CheckSum(int Bytesize, int* wordPtr)
		{
			int i, byteValue;
			int checksum = 0;
		
			// Bytesize is stepped by 4, so a size that is not a multiple of 4 still reads a whole
			// final word.
			for (i = 0; i < Bytesize; i+=4)
			{
				// Each word adds its four bytes, so 0x01020304 adds 1+2+3+4 = 10.
				byteValue = ((*wordPtr) >> 24) & 0xff;
				checksum += byteValue;
				byteValue = ((*wordPtr) >> 16) & 0xff;
				checksum += byteValue;
				byteValue = ((*wordPtr) >> 8) & 0xff;
				checksum += byteValue;
				byteValue = ((*wordPtr)) & 0xff;
				checksum += byteValue;
				wordPtr++;
			}

			return checksum;
		}
    }
}
