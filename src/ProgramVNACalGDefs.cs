/*
 * Defines the sweep direction codes and the sequential-layout structs that hold per-point
 * settings, mode flags and debug values. Sequential layout keeps fields in declaration order,
 * which Compute relies on when it copies ComputedSettingsStruct instances byte for byte into its
 * DataBuffer.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CalibrationApplication
{
    /// <summary>
    /// Defines needed to do a sweep
    /// </summary>
    #region Sweep Definitions

    public enum MEASUREMENT_DIRECTION
    {
        /// <summary>
        /// Values 1, 2 and 3 equal Compute's FORWARD_SWEEP, REVERSE_SWEEP and
        /// FORWARD_REVERSE_SWEEP.
        /// </summary>
        FORWARD = 1,
        REVERSE = 2,
        BOTH = 3
    }

    /// <summary>
    /// Used Sotre mode information and pass to mobius
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ModeInfo
    {
        /// <summary>
        /// Eight one-byte fields, 8 bytes in all. ComputeModeSettings writes 0 or 1 into the first
        /// five and leaves the last three unchanged.
        /// </summary>
        public byte EN_10_7;
        public byte LFEN;
        public byte PA_ON;
        public byte ASRC_ON;
        public byte BSRC_ON;
        public byte IFA_ON;
        public byte Dummy1;
        public byte ENABLE_SampleHoldLine;
    }

    /// <summary>
    /// Debug Parameter listing for programming source and ADCs
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DebugParameterStruct
    {
        /// <summary>
        /// Fixed buffers keep eight uints per source inline, so the struct needs an unsafe context.
        /// </summary>
        unsafe public fixed uint RFProgrammingData[8];
        unsafe public fixed uint RF2ProgrammingData[8];
        unsafe public fixed uint LOProgrammingData[8];

        public ushort RFPresteerDAC;
        public ushort RF2PresteerDAC;
        public ushort LOPresteerDAC;

        public ushort A1A2AIFLevelDAC;
        public ushort B1A1AIFLevelDAC;
        public ushort B2A2AIFLevelDAC;
        public ushort A1A2BIFLevelDAC;
        public ushort B1A1BIFLevelDAC;
        public ushort B2A2BIFLevelDAC;

        public ushort LODividerBits;
        public ushort RFDividerBits;
        public ushort RF2DividerBits;

        public uint VNA1ControlRegister;
        public uint VNA2ControlRegister;
        public uint VNA3ControlRegister;

        public ushort UNUSED;

        public byte BiasTControlRegister;
    }

    /// <summary>
    /// Support structure for switch information
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DebugOverrides
    {
        public uint VNA1ControlRegister;
        public uint VNA2ControlRegister;
        public uint VNA3ControlRegister;
    }

    /// <summary>
    /// Intermediate computation values used by compute frequencies function
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DebugFrequencyStruct
    {
        public uint FOSC1;
        public uint FOSC2;
        public uint FOSC3;

        public ushort D1;
        public ushort D2;
        public ushort D3;
        public ushort H;

        public int N1F;
        public int D1F;
        public ushort N1W;
        public byte R1;
        public byte G1;

        public int N2F;
        public int D2F;
        public ushort N2W;
        public byte R2;
        public byte G2;

        public int N3F;
        public int D3F;
        public ushort N3W;
        public byte R3;
        public byte G3;

        public ushort R2A; //LO will always be 1 in this design
        public ushort N2A;
        public byte N4;
    }

    /// <summary>
    /// Debug Attenuator Settings
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DebugAttenStruct
    {
        public ushort AttenA_Value;
        public ushort AttenB_Value;
        public ushort LfLvlDac;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DebugGainThresholdStruct
    {
        public uint NormalThreshold;
        public uint SensitiveThreshold;
    }

    /// <summary>
    /// Frequency List Structure
    /// Marshalled version is passed to firmware
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ComputedSettingsStruct
    {
        /// <summary>
        /// Field order and sizes define the bytes Compute sends: an 8-byte long, four ushorts,
        /// twenty-four uints and an 8-byte ModeInfo. That makes 120 bytes with no padding, because
        /// every field sits on its natural alignment.
        /// </summary>
        public long Frequency;

        /// <summary>
        /// PointNumber restarts at 0 for the reverse half of a two-direction sweep, so it is unique
        /// only together with Direction.
        /// </summary>
        public ushort PointNumber;
        public ushort Direction;
        public ushort MobiusMode;
        public ushort Channel;

        public uint R1;
        public uint R2;
        public uint R3;
        public uint R2A;
        public uint N2A;
        public uint N4;

        public uint N1W;
        public uint N2W;
        public uint N3W;

        public uint G1;
        public uint G2;
        public uint G3;

        public uint D1F;
        public uint D2F;
        public uint D3F;

        public uint N1F;
        public uint N2F;
        public uint N3F;

        public uint D1;
        public uint D2;
        public uint D3;

        public uint VT1DAC;
        public uint VT2DAC;
        public uint VT3DAC;

        /// <summary>
        /// Embedded by value, so its eight bytes are the last part of each copied point.
        /// </summary>
        public ModeInfo myModeInfo;
    }

    /// <summary>
    /// Frequency Point Parameter Structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FreqPointStruct
    {
        public double dFreq;
        public DebugFrequencyStruct DFStruct;
    }

    #endregion //Sweep Defintions
} //namespace
