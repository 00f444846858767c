/*
 * Turns a sweep description into one ComputedSettingsStruct per point, plus a byte copy of that
 * list for the instrument. The constructor loads three seven-entry VT DAC tables and sets the
 * buffer size. ComputeFrequencyList then allocates the static FrequencyList and the DataBuffer,
 * fills each point through ComputeFromFrequency, and copies the structs byte for byte. The private
 * helpers interpolate pre-steer DAC values from the VT tables, pick gain codes by frequency band,
 * split divider ratios into whole and fractional parts, and choose mode bits. FrequencyList and
 * the point and byte counts are static, so every instance shares them and the most recent
 * constructor or list computation sets them.
 */
using System.Collections.Generic;

namespace CalibrationApplication
{
    unsafe partial class Compute
    {
        const int MAX_NUM_SPUR_FREQUENCIES = 165;
        /// <summary>
        /// Holds 165 values written as float literals, so each is rounded to single precision
        /// before it is widened to double. The declared length must equal the number of
        /// initialisers or the code does not compile. The last entries are not in ascending order,
        /// so any lookup must not assume a sorted table.
        /// </summary>
        static double[] SpurFrequencies = new double[MAX_NUM_SPUR_FREQUENCIES] {2.0150000E+06F,  2.0280000E+06F,  2.0410000E+06F,  2.0450000E+06F,  2.0560000E+06F,  
                                                                                     2.0670000E+06F, 2.0800000E+06F,  2.1100000E+06F,  2.1450000E+06F,  2.1850000E+06F,  
                                                                                     2.2050000E+06F,  2.2100000E+06F, 2.2620000E+06F,  2.2750000E+06F,  2.2940000E+06F,  
                                                                                     2.3020000E+06F,  2.3400000E+06F,  2.3507500E+06F, 
                                                                                     2.3600000E+06F,  2.3650000E+06F, 
                                                                                     2.3702500E+06F,  2.5350000E+06F, 2.5500000E+06F,  2.5650000E+06F,  2.5740000E+06F,  
                                                                                     2.5850000E+06F, 2.6000000E+06F,  2.6120000E+06F, 2.6520000E+06F,  2.6650000E+06F,  
                                                                                     2.6850000E+06F, 2.7000000E+06F, 2.7170000E+06F,  2.7300000E+06F, 2.7700000E+06F,  2.7950000E+06F,  
                                                                                     2.8080000E+06F,  2.8710000E+06F, 2.8730000E+06F,  2.8760000E+06F, 2.8780000E+06F,  
                                                                                     2.8800000E+06F,  2.8820000E+06F, 2.9900000E+06F,  3.1200000E+06F, 
                                                                                     3.1450000E+06F, 3.1600000E+06F, 3.1650000E+06F, 3.1850000E+06F, 3.2600000E+06F, 
                                                                                     3.2640000E+06F, 3.3150000E+06F, 3.3800000E+06F, 3.4320000E+06F, 3.4450000E+06F, 
                                                                                     3.5100000E+06F, 3.5480000E+06F, 3.5750000E+06F, 3.6150000E+06F, 
                                                                                     3.6300000E+06F, 3.6350000E+06F, 3.6400000E+06F, 3.6500000E+06F, 3.6550000E+06F, 
                                                                                     3.6750000E+06F, 3.6920000E+06F, 3.7050000E+06F, 3.7830000E+06F, 3.8350000E+06F, 
                                                                                     3.9000000E+06F, 3.9650000E+06F, 4.0300000E+06F, 4.0950000E+06F, 4.2380000E+06F, 
                                                                                     4.2900000E+06F, 4.3550000E+06F, 4.4200000E+06F, 4.4850000E+06F, 4.5500000E+06F, 
                                                                                     4.5900000E+06F, 4.6050000E+06F, 4.6200000E+06F, 4.6350000E+06F,
                                                                                     4.7190000E+06F, 4.7580000E+06F, 4.7970000E+06F, 4.8100000E+06F, 4.8350000E+06F, 
                                                                                     4.8750000E+06F, 5.0700000E+06F, 5.1350000E+06F, 5.2660000E+06F, 5.3300000E+06F,
                                                                                     5.3950000E+06F, 5.4600000E+06F, 5.5250000E+06F, 5.5650000E+06F,5.5800000E+06F,  
                                                                                     5.5900000E+06F,5.5950000E+06F, 5.6150000E+06F, 5.6300000E+06F, 5.6420000E+06F, 
                                                                                     5.6550000E+06F,  5.7850000E+06F,  5.8100000E+06F,  5.8500000E+06F, 5.9150000E+06F, 
                                                                                     5.9800000E+06F,   6.0450000E+06F, 6.1100000E+06F, 6.1750000E+06F, 6.2400000E+06F, 
                                                                                     6.4350000E+06F, 6.4480000E+06F,6.4620000E+06F, 6.4740000E+06F, 6.4870000E+06F, 
                                                                                     6.5150000E+06F,  6.5250000E+06F,  6.5400000E+06F,  6.5650000E+06F,  6.6300000E+06F,  
                                                                                     6.8250000E+06F, 7.2150000E+06F,  7.2820000E+06F, 7.3320000E+06F, 7.4550000E+06F, 
                                                                                     7.4700000E+06F, 7.4850000E+06F, 7.5000000E+06F, 7.5200000E+06F,  7.8000000E+06F,  
                                                                                     8.0600000E+06F,  8.1250000E+06F,  8.1900000E+06F,  8.2550000E+06F, 8.3850000E+06F,  
                                                                                     8.7750000E+06F,  9.1600000E+06F, 9.2800000E+06F,  9.4500000E+06F,  9.4900000E+06F, 
                                                                                     9.5500000E+06F, 9.5700000E+06F, 9.6900000E+06F, 9.7100000E+06F,  9.7500000E+06F, 
                                                                                     1.0150000E+07F, 1.0200000E+07F, 1.0330000E+07F, 1.0530000E+07F, 1.0550000E+07F, 
                                                                                     1.0750000E+07F, 1.2220000E+07F, 1.22850000E+07F,1.25140000E+07F, 1.2480000E+07F, 
                                                                                     1.2560000E+07F, 1.6380000E+07F, 1.6420000E+07F, 1.6440000E+07F, 1.6500000E+07F,
                                                                                     2.9250000E+06F, 3.1330000E+06F };
        
        /// <summary>
        /// Each VT table has seven entries. The RF and second PLL helpers interpolate across all
        /// seven, while the LO helper reads only indexes 0 through 4.
        /// </summary>
        const int NUM_VT_DACs = 7;
        //When the attenuator is in the signal path these are the VT DAC tables
        private uint[] VTDac1 = new uint[NUM_VT_DACs];        
        /// <summary>
        /// Read by ComputeLOPLLGainAndPresteerDAC.
        /// </summary>
        private uint[] VTDac2 = new uint[NUM_VT_DACs];
        /// <summary>
        /// Read by ComputePLL2GainAndPreSteerDAC, while VTDac1 feeds ComputePLLGainAndPreSteerDAC.
        /// </summary>
        private uint[] VTDac3 = new uint[NUM_VT_DACs];

        //frequency offsets and scales
        public const uint GHZ = 1000000000;
        public const uint MHZ = 1000000;
        public const uint KHZ = 1000;
        public const uint HZ = 1;

        /// <summary>
        /// These carry the same values as MEASUREMENT_DIRECTION FORWARD, REVERSE and BOTH. Value 3
        /// makes ComputeFrequencyList build a forward half followed by a reverse half.
        /// </summary>
        public const ushort FORWARD_SWEEP = 1;
        public const ushort REVERSE_SWEEP = 2;
        public const ushort FORWARD_REVERSE_SWEEP = 3;
    
        /// <summary>
        /// TRUE is -1 rather than 1, the all-bits-set integer form, unlike the 0 or 1 bytes written
        /// into ModeInfo.
        /// </summary>
        const int TRUE = -1;
        const int FALSE = 0;

        /// <summary>
        /// Indexes into dLastFOSC_Settings.
        /// </summary>
        const int FOSC_1 = 0;
        const int FOSC_2 = 1;
        const int FOSC_3 = 2;


        /// <summary>
        /// Holds one remembered oscillator value per FOSC index. The constructor zeroes them, and
        /// ComputeFrequencyList sets them to -50E6 before each half of a sweep so both halves start
        /// from the same state.
        /// </summary>
        double[] dLastFOSC_Settings = new double[3];

        /// <summary>
        /// Shared by all instances and set both by the constructor and by ComputeFrequencyList.
        /// </summary>
        static int NumFreqListPoints;
        /// <summary>
        /// Kept equal to NumFreqListPoints times sizeof(ComputedSettingsStruct). By its field sizes
        /// that struct is 120 bytes, so 100 points give 12,000 bytes.
        /// </summary>
        static int NumDataBufferBytes;

        /// <summary>
        /// List storing computed settings for sweep
        /// </summary>
        public static ComputedSettingsStruct[] FrequencyList;
        /// <summary>
        /// Buffer to send to mobius to configure software and firmware
        /// This is a marshalled buffer version of the "FrequencyList"
        /// </summary>
        public byte[] DataBuffer;
        /// <summary>
        /// Static and shared. InitVTDACs copies it into the instance tables, so it must be filled
        /// before a Compute is constructed if calibrated values are to take effect.
        /// </summary>
        public static VTDAC_CAL_Data VTDacCalData = new VTDAC_CAL_Data();
        
        /// <summary>
        /// Stored by SetSH_EnableLimit and set to 20 by the constructor.
        /// </summary>
        private double m_dSH_EnableLimit;      

        /// <summary>
        /// Confgiure frequency ranges for sample and hold
        /// </summary>
        /// <param name="dLimit"></param>
        public void SetSH_EnableLimit (double dLimit)
        {
            m_dSH_EnableLimit = dLimit;
        }

        /// <summary>
        /// Load array with DAC values based on preselected reference level
        /// Values refer to the type of switch installed in path
        /// SUP - normal mode. SP - 10 dB more sensitive mode, T - 10 dB less sensitive mode
        /// </summary>
        private void InitVTDACs()
        {
            //Normal Mode with Switch
            VTDac1[0] = 30;   
            VTDac1[1] = 149;   
            VTDac1[2] = 268;   
            VTDac1[3] = 362;   
            VTDac1[4] = 456;   
            VTDac1[5] = 581; 
            VTDac1[6] = 763;   

            //10dB More Sensitive with Switch
            VTDac2[0] = 60;   
            VTDac2[1] = 273;   
            VTDac2[2] = 466;   
            VTDac2[3] = 568;   
            VTDac2[4] = 697;   
            // Entries 5 and 6 of VTDac2 are zero here, and the LO helper never reads them.
            VTDac2[5] = 0; 
            VTDac2[6] = 0; 

            //10dB less sensitive with switch
            VTDac3[0] = 30;   
            VTDac3[1] = 149;   
            VTDac3[2] = 268;   
            VTDac3[3] = 362;   
            VTDac3[4] = 456;   
            VTDac3[5] = 581; 
            VTDac3[6] = 763; 

            // Runs last and overwrites all 21 entries with the static VTDacCalData, so the
            // literals above never survive InitVTDACs.
            UpdateVTDACs(Compute.VTDacCalData);
        } //InitVTDACs

        /// <summary>
        /// Update VTDAC structures from calibration file
        /// </summary>
        /// <param name="VTDAC_cal_data"></param>
        public void UpdateVTDACs(VTDAC_CAL_Data VTDAC_cal_data)
        {

            //These values refer to the type of switch installed in path
            //SUP - normal mode.
            //SP - 10 dB more sensitive mode
            //T - 10 dB less sensitive mode 
            VTDac1[0] = (uint)VTDAC_cal_data.VTDac1[0];
            // Copies entries in index order with no range check. Each short is cast to uint, which
            // in the default unchecked context turns a negative value into a very large one.
            VTDac1[1] = (uint)VTDAC_cal_data.VTDac1[1];
            VTDac1[2] = (uint)VTDAC_cal_data.VTDac1[2];
            VTDac1[3] = (uint)VTDAC_cal_data.VTDac1[3];
            VTDac1[4] = (uint)VTDAC_cal_data.VTDac1[4];
            VTDac1[5] = (uint)VTDAC_cal_data.VTDac1[5];
            VTDac1[6] = (uint)VTDAC_cal_data.VTDac1[6]; 
 
            VTDac2[0] = (uint)VTDAC_cal_data.VTDac2[0];
            VTDac2[1] = (uint)VTDAC_cal_data.VTDac2[1];
            VTDac2[2] = (uint)VTDAC_cal_data.VTDac2[2];
            VTDac2[3] = (uint)VTDAC_cal_data.VTDac2[3];
            VTDac2[4] = (uint)VTDAC_cal_data.VTDac2[4];
            VTDac2[5] = (uint)VTDAC_cal_data.VTDac2[5];
            VTDac2[6] = (uint)VTDAC_cal_data.VTDac2[6]; 

            VTDac3[0] = (uint)VTDAC_cal_data.VTDac3[0];
            VTDac3[1] = (uint)VTDAC_cal_data.VTDac3[1];
            VTDac3[2] = (uint)VTDAC_cal_data.VTDac3[2];
            VTDac3[3] = (uint)VTDAC_cal_data.VTDac3[3];
            VTDac3[4] = (uint)VTDAC_cal_data.VTDac3[4];
            VTDac3[5] = (uint)VTDAC_cal_data.VTDac3[5];
            VTDac3[6] = (uint)VTDAC_cal_data.VTDac3[6];
        } //UpdateVTDACS

        //Values read from Cal Chip
        public struct VTDAC_CAL_Data
        {
            /// <summary>
            /// Fixed-size buffers keep the three tables inline, 21 shorts or 42 bytes in all, which
            /// needs the unsafe context the class is declared with.
            /// </summary>
            public fixed short VTDac1[NUM_VT_DACs];
            public fixed short VTDac2[NUM_VT_DACs];
            public fixed short VTDac3[NUM_VT_DACs];
        }

        /// <summary>
        /// Load before start of sweep
        /// </summary>
        public Compute(uint NumberOfPoints)
        {
            // Loads the VT tables first, taking their values from the static calibration data.
            InitVTDACs();

            // Writes the static counts, so constructing a second Compute also changes what
            // NumberOfBytesInList reports for the first.
            NumFreqListPoints = (int)NumberOfPoints;
            NumDataBufferBytes = NumFreqListPoints * sizeof(ComputedSettingsStruct);

            // Zeroed here, and ComputeFrequencyList overwrites them with -50E6 before it computes
            // any point.
            dLastFOSC_Settings[FOSC_1] = 0;
            dLastFOSC_Settings[FOSC_2] = 0;
            dLastFOSC_Settings[FOSC_3] = 0;

            //Set Default sample and hold enable limit to 20 MHz
            m_dSH_EnableLimit = 20;

        } //Compute

        /// <summary>
        /// Returns the shared byte count. After ComputeFrequencyList it equals the length of
        /// DataBuffer, unless another instance has since changed the shared count.
        /// </summary>
        public int NumberOfBytesInList ()
        {
            return NumDataBufferBytes; 
        }

        /// <summary>
        /// Determine PLL1, source and ADC 1 gain, and pre-steer DAC for given frequency
        /// </summary>
        /// <param name="FOSC1">IN: R2 output ~ 2.75GHz to 3GHz</param>
        /// <param name="VT1DAC">OUT: PreSteer DAC</param>
        /// <param name="R1">IN: 5 old boards, 4 for normal boards</param>
        /// <param name="G1">OUT: Gains values for ADC and 2 sources</param>
        private void ComputePLLGainAndPreSteerDAC (uint FOSC1, uint * VT1DAC, uint R1, uint * G1)
        {
            uint FOSC1_TOP;
            uint FOSC1_BOTTOM;
            double dSlope;
            double dOffset;
            double dData;
            uint high_volt_mod;
            uint low_volt_mod;

            // Picks the 250-wide band that holds FOSC1 and the pair of VTDac1 entries at its ends.
            // A boundary value such as 2750 falls into the lower band because each test is
            // strictly greater. Anything at or below 1750, including values under 1500, uses the
            // bottom band and is extrapolated from it.
            if (FOSC1 > 2750)	//2750 - 3000
            {
                FOSC1_TOP = 3000;
                FOSC1_BOTTOM = 2750;
                high_volt_mod = VTDac1[6];
                low_volt_mod = VTDac1[5];
            }
            else if (FOSC1 > 2500) //2500 - 2750
            {
                FOSC1_TOP = 2750;
                FOSC1_BOTTOM = 2500;
                high_volt_mod = VTDac1[5];
                low_volt_mod = VTDac1[4];
            } 
            else if (FOSC1 > 2250) //2250 - 2500
            {
                FOSC1_TOP = 2500;
                FOSC1_BOTTOM = 2250;
                high_volt_mod = VTDac1[4];
                low_volt_mod = VTDac1[3];
            }
            else if (FOSC1 > 2000) //2000 - 2250
            {
                FOSC1_TOP = 2250;
                FOSC1_BOTTOM = 2000;
                high_volt_mod = VTDac1[3];
                low_volt_mod = VTDac1[2];
            }
            else if (FOSC1 > 1750) //1750 - 2000
            {
                FOSC1_TOP = 2000;
                FOSC1_BOTTOM = 1750;
                high_volt_mod = VTDac1[2];
                low_volt_mod = VTDac1[1];
            }
            else	//1500 - 1750
            {
                FOSC1_TOP = 1750;
                FOSC1_BOTTOM = 1500;
                high_volt_mod = VTDac1[1];
                low_volt_mod = VTDac1[0];
            }
 
            /**********************************/
            dSlope = ((double)high_volt_mod - (double)low_volt_mod) / (double)(FOSC1_TOP - FOSC1_BOTTOM);
            // The slope above subtracts in double, so a falling pair gives a negative slope instead
            // of wrapping in uint. Example with the default table:
            // FOSC1 = 2600 gives slope (581 - 456) / 250 = 0.5 and offset 456 - 1250 = -794. Then
            // 0.5 + 1300 - 794 = 506.5, and the cast truncates this to 506, so adding 0.5 rounds
            // to nearest.
            dOffset = (double)low_volt_mod - dSlope * (double)FOSC1_BOTTOM;
            /**********************************/
            dData = 0.5 + (double)FOSC1 * dSlope + dOffset;
            *VT1DAC = (uint)dData;

            //The VT1 DAC must not have dac values that go off the scale
            if (*VT1DAC < 0)
            {
                *VT1DAC = 0;
            }
            // Caps the result at the 10-bit maximum 1023, which also limits values extrapolated
            // past 3000.
            if (*VT1DAC > 0x3ff)//1023
            {
                *VT1DAC = 0x3ff;//1023
            }

            // Gain codes do not rise steadily: they are 6 in the middle of the range and higher
            // toward both ends. For example, FOSC1 = 1800 is above 1748 but not above 1868, so G1
            // = 7, while 2100 gives 6.
            if (FOSC1 > 2980)		//2980-3000
            {
                *G1 = 15;
            }
            else if (FOSC1 > 2951)		//2951-2980 
            {
                *G1 = 14;
            }
            else if (FOSC1 > 2881)		//2881-2951
            {
                *G1 = 13;
            }
            else if (FOSC1 > 2806)		//2806-2881
            {
                *G1 = 12;
            }
            else if (FOSC1 > 2727)		//2727-2806
            {
                *G1 = 10;
            }
            else if (FOSC1 > 2645)		//2645-2727
            {
                *G1 = 9;
            }
            else if (FOSC1 > 2557)		//2557-2645
            {
                *G1 = 8;
            }
            else if (FOSC1 > 2377)		//2377-2557
            {
                *G1 = 7;
            }
            else if (FOSC1 > 1868)		//1868-2377
            {
                *G1 = 6;
            }
            else if (FOSC1 > 1748)		//1748-1868
            {
                *G1 = 7;
            }
            else if (FOSC1 > 1630)		//1630-1748
            {
                *G1 = 9;
            }
            else                            //1500-1630
            {
                *G1 = 11;
            }
        }//ComputePLLGainAndPreSteerDAC()

        /// <summary>
        /// Figures out PLL2, source and ADC 1 Gain, and presteer DAC
        /// </summary>
        /// <param name="FOSC3"></param>
        /// <param name="VT3DAC"></param>
        /// <param name="R3"></param>
        /// <param name="G3"></param>
        private void ComputePLL2GainAndPreSteerDAC (uint FOSC3, uint* VT3DAC, uint R3, uint * G3)
        {
            uint FOSC3_TOP;
            uint FOSC3_BOTTOM;
            double dSlope;
            double dOffset;
            double dData;
            uint high_volt_mod;
            uint low_volt_mod;

            // Uses the same band layout as the first PLL helper but reads VTDac3. Example with the
            // hard-coded table: FOSC3 = 2000 is not above 2000, so it uses the 1750-2000 band with
            // entries 149 and 268. The slope is 119 / 250 = 0.476, the offset is 149 - 833 = -684,
            // and 0.5 + 952 - 684 = 268.5 truncates to 268, the band's top entry.
            if (FOSC3 > 2750)
            {
                FOSC3_TOP = 3000;
                FOSC3_BOTTOM = 2750;
                high_volt_mod = VTDac3[6];
                low_volt_mod = VTDac3[5];
            }
            else if (FOSC3 > 2500)
            {
                FOSC3_TOP = 2750;
                FOSC3_BOTTOM = 2500;
                high_volt_mod = VTDac3[5];
                low_volt_mod = VTDac3[4];
            } 
            else if (FOSC3 > 2250)
            {
                FOSC3_TOP = 2500;
                FOSC3_BOTTOM = 2250;
                high_volt_mod = VTDac3[4];
                low_volt_mod = VTDac3[3];
            }
            else if (FOSC3 > 2000)
            {
                FOSC3_TOP = 2250;
                FOSC3_BOTTOM = 2000;
                high_volt_mod = VTDac3[3];
                low_volt_mod = VTDac3[2];
            }
            else if (FOSC3 > 1750)
            {
                FOSC3_TOP = 2000;
                FOSC3_BOTTOM = 1750;
                high_volt_mod = VTDac3[2];
                low_volt_mod = VTDac3[1];
            }
            else
            {
                FOSC3_TOP = 1750;
                FOSC3_BOTTOM = 1500;
                high_volt_mod = VTDac3[1];
                low_volt_mod = VTDac3[0];
            }
 
            /**********************************/
            dSlope = ((double)high_volt_mod - (double)low_volt_mod) / (
            (double)FOSC3_TOP - (double)FOSC3_BOTTOM);
            dOffset = (double)low_volt_mod - dSlope * (double)FOSC3_BOTTOM;
            /**********************************/
            dData = 0.5 + FOSC3 * dSlope + dOffset;
            *VT3DAC = (uint)dData;

            //The VT3 DAC must not have dac values that go off the scale
            if (*VT3DAC < 0)
            {
                *VT3DAC = 0;
            }
            // Upper clamp to 1023. The gain table below matches the first PLL's, so FOSC3 = 2000
            // gives G3 = 6.
            if (*VT3DAC > 0x3ff)
            {
                *VT3DAC = 0x3ff;
            }

            /****************************************************************************/
            if (FOSC3 > 2980)		//2980-3000
            {
                *G3 = 15;
            }
            else if (FOSC3 > 2951)		//2951-2980
            {
                *G3 = 14;
            }
            else if (FOSC3 > 2881)		//2881-2951
            {
                *G3 = 13;
            }
            else if (FOSC3 > 2806)		//2806-2881
            {
                *G3 = 12;
            }
            else if (FOSC3 > 2727)		//2727-2806
            {
                *G3 = 10;
            }
            else if (FOSC3 > 2645)		//2645-2727
            {
                *G3 = 9;
            }
            else if (FOSC3 > 2557)		//2557-2645
            {
                *G3 = 8;
            }
            else if (FOSC3 > 2377)		//2377-2557
            {
                *G3 = 7;
            }
            else if (FOSC3 > 1868)		//1868-2377
            {
                *G3 = 6;
            }
            else if (FOSC3 > 1748)		//1748-1868
            {
                *G3 = 7;
            }
            else if (FOSC3 > 1630)		//1630-1748
            {
                *G3 = 9;
            }
            else				//1500-1630
            {
                *G3 = 11;
            }
        }//ComputePLL2GainAndPreSteerDAC()

        /// <summary>
        /// Figures out LO PLL gain and pre-steer DAC
        /// </summary>
        /// <param name="FOSC2"></param>
        /// <param name="VT2DAC"></param>
        /// <param name="G2"></param>
        private void ComputeLOPLLGainAndPresteerDAC(uint FOSC2, uint* VT2DAC, uint * G2)
        {
            uint FOSC2_TOP;
            uint FOSC2_BOTTOM;
            double dSlope;
            double dOffset;
            double dData;
            uint high_volt_mod;
            uint low_volt_mod;

            // Four bands of unequal width, 1000-1333, 1333-1667, 1667-1833 and 1833-2000, use
            // VTDac2 entries 0 to 4. Example with the hard-coded table: FOSC2 = 1200 uses entries
            // 60 and 273, and the slope 213 / 333 is about 0.6396. Then 60 + 0.6396 * 200 + 0.5 is
            // about 188.4, which truncates to 188.
            if (FOSC2 > 1833)  //1833 - 2000
            {
                FOSC2_TOP = 2000;
                FOSC2_BOTTOM = 1833;
                high_volt_mod = VTDac2[4];
                low_volt_mod = VTDac2[3];
            }
            else if (FOSC2 > 1667) //1667 - 1833
            {
                FOSC2_TOP = 1833;
                FOSC2_BOTTOM = 1667;
                high_volt_mod = VTDac2[3];
                low_volt_mod = VTDac2[2];
            }
            else if (FOSC2 > 1333) //1333 - 1667
            {
                FOSC2_TOP = 1667;
                FOSC2_BOTTOM = 1333;
                high_volt_mod = VTDac2[2];
                low_volt_mod = VTDac2[1];
            }
            else // 1000 - 1333
            {
                FOSC2_TOP = 1333;
                FOSC2_BOTTOM = 1000;
                high_volt_mod = VTDac2[1];
                low_volt_mod = VTDac2[0];
            }
 
            /**********************************/
            dSlope = ((double)high_volt_mod - (double)low_volt_mod) / ((double)FOSC2_TOP - (double)FOSC2_BOTTOM);
            dOffset = (double)low_volt_mod - dSlope * (double)FOSC2_BOTTOM;
            /**********************************/
            dData = 0.5 + ((double)FOSC2 * dSlope + dOffset);
            *VT2DAC = (uint)dData;

            //The VT2 DAC must not have dac values that go off the scale
            if (*VT2DAC < 0)
            {
                *VT2DAC = 0;
            }
            if (*VT2DAC > 0x3ff)
            {
                *VT2DAC = 0x3ff;
            }

            // LO gain rises with frequency, from 4 at or below 1050 to 15 above 1975, so FOSC2 =
            // 1200 gives 7.
            if (FOSC2 > 1975)		//1975-2000
            {
                *G2 = 15;
            }
            else if (FOSC2 > 1950)		//1950 - 1975
            {
                *G2 = 14;
            }
            else  if (FOSC2 > 1900) //1900 - 1950
            {
                *G2 = 12;
            }
            else if (FOSC2  > 1850)//1850 - 1900
            {
                *G2 = 11;
            }
            else if  (FOSC2  > 1750)//1750 - 1850
            {
                *G2 = 10;
            }
            else if   (FOSC2  > 1550)	//1550 - 1750
            {
                *G2 = 9; 
            }
            else  if (FOSC2  > 1300)//1300 - 1550
            {
                *G2 = 8;
            }
            else if   (FOSC2  > 1150) //1150 - 1300
            {
                *G2 = 7; 
            }
	        else  if (FOSC2  > 1050) //1050 - 1150
            {
                *G2 = 6; 
            }
            else //1000 - 1050
            {
                *G2 = 4; 
            }
        }//ComputeLOPLLGainAndPresteerDAC

        /// <summary>
        /// Confirm N and remainder
        /// </summary>
        /// <param name="DF"></param>
        /// <param name="dNN"></param>
        /// <param name="NxW"></param>
        /// <param name="NxF"></param>
        private void ComputeNWandNF (uint DF, double dNN, uint * NxW, uint * NxF)
        {
            // Splits the ratio dNN into a whole part NxW and a fraction NxF counted in steps of
            // 1/DF.
            double dData;

            *NxW = (uint)dNN;
        
            // Truncation gives the whole part, and adding 0.5 before the second cast rounds the
            // fraction to the nearest step. Example: DF = 1000 and dNN = 25.3004 give NxW = 25,
            // and 0.5 + 300.4 = 300.9, so NxF = 300.
            dData = 0.5 + DF * (dNN - (double)(*NxW));

            *NxF = (uint)dData;
            // Rounding can reach DF, which would need a carry into NxW, so the cap holds NxF at DF
            // - 1 instead; dNN = 25.9996 with DF = 1000 gives 25 and 999. If DF is 0, DF - 1 wraps
            // to uint.MaxValue, the cap never applies, and NxF is 0.
            if (*NxF > (DF - 1))
            {
                *NxF = DF - 1;
            }
        }//ComputeNWandNF

        /// <summary>
        /// Compute second divider output
        /// This is FRF
        /// </summary>
        /// <param name="dFI"></param>
        /// <param name="FOSA"></param>
        /// <param name="dFOSC3"></param>
        /// <param name="D3"></param>
        private void ComputeSecondDividerOutput (double dFI, uint FOSA, double* dFOSC3, uint* D3)
        {
            // Chooses a power-of-two D3 so that D3 / 2 times the difference dFI - FOSA lands
            // between 1.5e9 and 3e9. Each threshold is half the next one, and 4096 / 2 *
            // 1.464843e6 is about 3e9.
            double dDiff;

            dDiff = dFI - (double)FOSA;

            // Above 3e9 the divider is 1 and the result is half the difference. Example: a
            // difference of 1e8 is under 1.875e8 but not under 9.375e7, so D3 = 32 and dFOSC3 = 16
            // * 1e8 = 1.6e9. Differences below about 7.3e5 still get 4096 and give a result under
            // 1.5e9.
            if (dFI - FOSA > 3e9)
            {
                *D3 = 1;
            }
            else if (dDiff < 1.464843e6)
            {
                *D3 = 4096;
            }
            else if (dDiff < 2.929687e6)
            {
                *D3 = 2048;
            }
            else if (dDiff < 5.859375e6)
            {
                *D3 = 1024;  
            }
            else if (dDiff < 1.171875e7)
            {
                *D3 = 512;
            }
            else if (dDiff < 2.34375e7)
            {
                *D3 = 256;
            }
            else if (dDiff < 4.6875e7)
            {
                *D3 = 128;
            }
            else if (dDiff < 9.375e7)
            {
                *D3 = 64;
            }
            else if (dDiff < 1.875e8)
            {
                *D3 = 32;
            }
            else if (dDiff < 3.75e8)
            {
                *D3 = 16;
            }
            else if (dDiff < 7.5e8)
            {
                *D3 = 8;
            }
            else if (dDiff < 1.5e9)
            {
                *D3 = 4;
            }
            else //(dDiff < 3e9)
            {
                *D3 = 2;
            }

            *dFOSC3 = (double)(*D3) / 2 * ( dFI - FOSA);

        }//ComputeSecondDividerOutput

	
        /// <summary>
        /// Determine the mode bits for the given sweep and current frequency:
        /// 10.7 enable, low frequency enable, preamplifier and source enables
        /// </summary>
        /// <param name="StartFrequency"></param>
        /// <param name="StopFrequency"></param>
        /// <param name="CurrentFrequency"></param>
        /// <param name="bMobiusMode"></param>
        /// <param name="thisModeInfo"> </param>
        private void ComputeModeSettings (double StartFrequency, double StopFrequency, double CurrentFrequency, uint bMobiusMode, ModeInfo* thisModeInfo)
        {
            // Sets the mode flags for one point from the whole sweep's span and the point's own
            // frequency. IFA_ON, Dummy1 and ENABLE_SampleHoldLine are left as the caller had them.
            double dStartFrequency;
            double dStopFrequency;
            double dCurrentFrequency;
            byte nModeNeeded = 0;

            dStartFrequency = StartFrequency;
            dStopFrequency = StopFrequency;
            dCurrentFrequency = CurrentFrequency;

            // A stop of 0 is treated as start + 1, so a single-frequency setup is classified by
            // its start alone.
            if ((dStopFrequency == 0))
            {
                dStopFrequency = dStartFrequency + 1;
            }
 
            //Default settings
            thisModeInfo->EN_10_7 = 0;
            thisModeInfo->LFEN = 0;
            thisModeInfo->PA_ON = 1;
            thisModeInfo->ASRC_ON = 1;
            thisModeInfo->BSRC_ON = 1;

            // nModeNeeded is 1 when the sweep stays below 2e6, 2 when it starts at or above 2e6,
            // and 3 when it crosses 2e6. The third test runs last, so it overrides the second.
            if (dStopFrequency < 2e6)
            {
                nModeNeeded = 1;
            } 
            if (dStopFrequency >= 2e6)
            {
                nModeNeeded = 2;
            }
            if ((dStartFrequency < 2e6) && (dStopFrequency >= 2e6))
            {
                nModeNeeded= 3;
            }

            if (bMobiusMode == 1)
            {
                thisModeInfo->EN_10_7 = 1;
            }

            // After the switch, EN_10_7 is 1 in every case except mode 2 with bMobiusMode other
            // than 1, and PA_ON is 1 only in mode 2.
            switch (nModeNeeded)
            {
                case 1:
                    thisModeInfo->EN_10_7 = 1;
                    thisModeInfo->PA_ON = 0;
                break;
                case 2: 
                    thisModeInfo->EN_10_7 = 0;
                    thisModeInfo->PA_ON = 1;
                    if (bMobiusMode == 1)
                    {
                        thisModeInfo->EN_10_7 = 1;
                    }
                break;
                case 3:
                default:
                    thisModeInfo->EN_10_7 = 1;
                    thisModeInfo->PA_ON = 0;
                break;
            }

            // Per-point flags: below 2e6, LFEN is set and ASRC_ON is cleared. Example: start 1e6,
            // stop 1e7 and current 1.5e6 give mode 3 with EN_10_7 = 1, PA_ON = 0, LFEN = 1,
            // ASRC_ON = 0 and BSRC_ON = 1.
            if (dCurrentFrequency < 2E6)
            {
                thisModeInfo->LFEN = 1;
                thisModeInfo->ASRC_ON = 0;
                thisModeInfo->BSRC_ON = 1;
            }
            else
            {
                thisModeInfo->LFEN = 0;
                thisModeInfo->ASRC_ON = 1;
                thisModeInfo->BSRC_ON = 1;
            }
        } //ComputeModeSettings

        #region Frequency List Computation
        /// <summary>
        /// Caller manually constructs the frequency list (User Defined Sweep)
        /// </summary>
        /// <param name="StartFrequency"></param>
        /// <param name="StopFrequency"></param>
        /// <param name="FrequencyStep"></param>
        /// <param name="NumberOfPoints"></param>
        /// <param name="MeasurementDirection"></param>
        /// <param name="MeasurementType"></param>
        public unsafe void ComputeFrequencyList(double StartFrequency, 
                                                double StopFrequency, 
                                                double FrequencyStep, 
                                                uint NumberOfPoints, 
                                                ushort MeasurementDirection, 
                                                uint MeasurementType
                                                )
        {
            ushort LocalPointNumber = 0;
            int i = 0;
            int finalPoint = 0;

            double dFrequency = StartFrequency;

            // Replaces the shared list and counts on every call, so a list from an earlier call is
            // no longer the current one.
            NumFreqListPoints = (int)NumberOfPoints;
            FrequencyList = new ComputedSettingsStruct[NumFreqListPoints];

            NumDataBufferBytes = NumFreqListPoints * sizeof(ComputedSettingsStruct);
            DataBuffer = new byte[NumDataBufferBytes];

            // Pins the array so raw pointers can walk it, and those pointers are valid only inside
            // this block.
            fixed(ComputedSettingsStruct* TempList = Compute.FrequencyList)
            {
                ushort tempDirection = MeasurementDirection;
                if (MeasurementDirection == Compute.FORWARD_REVERSE_SWEEP)
                {
                    tempDirection = Compute.FORWARD_SWEEP;
                    // For a two-direction sweep the first half is forward, and integer division
                    // sends any odd extra point to the reverse half, so 5 points give 2 forward
                    // and 3 reverse. Any direction value other than 3 fills the whole list in that
                    // direction.
                    finalPoint = NumFreqListPoints / 2;
                }
                else
                {
                    tempDirection = MeasurementDirection;
                    finalPoint = NumFreqListPoints;
                }

                // Sets the sentinel for the remembered oscillator values before the first point.
                dLastFOSC_Settings[FOSC_1] = -50E6;
                dLastFOSC_Settings[FOSC_2] = -50E6;
                dLastFOSC_Settings[FOSC_3] = -50E6;

                ComputedSettingsStruct* pTempList = TempList;
                LocalPointNumber = 0;
                i = 0;

                //Handle first half of Sweep
                for (; i < finalPoint; i++)
                {
                    // Frequencies come from repeated addition of FrequencyStep, so point k is
                    // about StartFrequency + k * FrequencyStep, with rounding that accumulates.
                    // StopFrequency is only passed through, and the point count, not the stop
                    // value, ends the loop.
                    ComputeFromFrequency(StartFrequency, StopFrequency, dFrequency, pTempList, tempDirection, MeasurementType);
                    (*pTempList).PointNumber = LocalPointNumber;
                    dFrequency += FrequencyStep;
                    pTempList++;
                    LocalPointNumber++;
                }

                //Change to the other half of the sweep
                if (MeasurementDirection == FORWARD_REVERSE_SWEEP)
                {
                    // The reverse half restarts from StartFrequency with point numbers from 0. It
                    // repeats the forward frequencies in the same ascending order, with
                    // REVERSE_SWEEP passed as the direction.
                    dLastFOSC_Settings[FOSC_1] = -50E6;
                    dLastFOSC_Settings[FOSC_2] = -50E6;
                    dLastFOSC_Settings[FOSC_3] = -50E6;
                    tempDirection = REVERSE_SWEEP;
                    dFrequency = StartFrequency;
                    LocalPointNumber = 0;

                    // i continues from finalPoint, so this loop fills exactly the remaining
                    // entries.
                    while (i < NumFreqListPoints)
                    {
                        ComputeFromFrequency(StartFrequency, StopFrequency, dFrequency, pTempList, tempDirection, MeasurementType);
                        (*pTempList).PointNumber = LocalPointNumber;
                        dFrequency += FrequencyStep;
                        pTempList++;
                        i++;
                        LocalPointNumber++;
                    }
                }

                // Copies the pinned structs byte for byte, so DataBuffer carries their sequential
                // in-memory layout. Reordering or resizing a ComputedSettingsStruct field changes
                // the bytes sent.
                byte* pListByte = (byte*)TempList;

                i = 0;	
                for ( ; i < NumDataBufferBytes; i++)
                {
                    DataBuffer[i] = *pListByte;
                    pListByte++;
                }
            }
        }//ComputeFrequencyList

        #endregion

    }//Class Compute
}
