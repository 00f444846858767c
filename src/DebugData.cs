/*
 * Holds the instrument's debug control values in shared static structures and sends selected ones
 * to the device over USB. Callers fill fields such as the VNA control or override registers in
 * DebugParameterValues or DebugOverrideValues, then call a Send method with a VNA index. That
 * method copies the chosen 32-bit field byte by byte and writes it to the matching register
 * address through the shared IMobius. Each method returns false when a write fails. The
 * constructor must run first, because it is the only place that sets the device the static methods
 * use; until then MobiusUSB is null and any write throws NullReferenceException.
 */
using System;
using CalibrationLibrary;

namespace CalibrationApplication
{
    class DebugData
    {
        private const int SIZEOF_DebugFrequencyStruct = 61;
        private const int SIZEOF_DebugParameterStruct = 135;
        private const int SIZEOF_VoltageMonitorStruct = 38;
        private const int SIZEOF_DebugAttenStruct = 6;
        private const int SIZEOF_DebugOverrides = 12;
        public const int SIZEOF_GainThresholdStruct = 8;

        /// <summary>
        /// Internal USB device member.
        /// </summary>
        static IMobius MobiusUSB;



        /// <summary>
        /// Structure containing internal frequency control value. 
        /// </summary>
        static public DebugFrequencyStruct DebugFrequencyValues = new DebugFrequencyStruct();

        /// <summary>
        /// Main debug structure containing internal instrument control values.
        /// </summary>
        static public DebugParameterStruct DebugParameterValues = new DebugParameterStruct();

        /// <summary>
        /// Contains internal attenuator control values for the main switch 
        /// and three receiver attenuators.
        /// </summary>
        static public DebugAttenStruct DebugAttenuatorValues = new DebugAttenStruct();

        /// <summary>
        /// Contains values for the voltage monitors on the instrument.
        /// </summary>
        static public VoltageMonitorStruct VoltageMonitorReadings = new VoltageMonitorStruct();

        /// <summary>
        /// Override structure that contains values used to assign the UI registers to.
        /// </summary>
        static public DebugOverrides DebugOverrideValues = new DebugOverrides();

        /// <summary>
        /// Array that contains internal frequency control values.
        /// </summary>
        static public FreqPointStruct[] FrequencyPoints = new FreqPointStruct[16001];

        /// <summary>
        /// Structure to contain gain threshold values used to assign the thresholds for each
        /// sweep region.
        /// </summary>
        static public DebugGainThresholdStruct DebugThresholdValues = new DebugGainThresholdStruct();
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="iMobiusUSB"></param>
        private DebugData(IMobius iMobiusUSB)
        {
            // The field is static, so each new instance replaces the device used by every static
            // method.
            MobiusUSB = iMobiusUSB;
            
        }

        #region Register access
        /// <summary>
        /// Method to send debug register values to the instrument.
        /// </summary>
        /// <param name="CtrlReg">
        /// 1 for VNA 1, 2 for VNA 2, 3 for VNA 3
        /// </param>
        /// <returns></returns>
        public static bool SendControlRegParameters(int CtrlReg)
        {
            // The buffer holds one UInt32. A regNum of 0 marks that no VNA index matched.
            byte[] data = new byte[4];
            UInt16 regNum = 0;
            int dataSize = 4;

            if (CtrlReg == (int)VnaIndexTypes.VNA1)
            {
                regNum = Convert.ToUInt16(RegisterAddressTypes.VNA1_CONTROL_REGISTER);
                unsafe
                {
                    // fixed pins the static struct field so the byte pointer stays valid while the
                    // four bytes are copied out.
                    fixed (UInt32* ptrDebugParam = &DebugData.DebugParameterValues.VNA1ControlRegister)
                    {
                        Byte* darrPtr = (Byte*)ptrDebugParam;
                        // Bytes are copied in host memory order. On a little-endian host,
                        // 0x11223344 is sent as 44 33 22 11.
                        for (int i = 0; i < 4; i++)
                        {
                            data[i] = *darrPtr++;
                        }
                    }
                }
            }
            if (CtrlReg == (int)VnaIndexTypes.VNA2)
            {
                regNum = Convert.ToUInt16(RegisterAddressTypes.VNA2_CONTROL_REGISTER);
                unsafe
                {
                    fixed (UInt32* ptrDebugParam = &DebugData.DebugParameterValues.VNA2ControlRegister)
                    {
                        Byte* darrPtr = (Byte*)ptrDebugParam;
                        for (int i = 0; i < 4; i++)
                        {
                            data[i] = *darrPtr++;
                        }
                    }
                }
            }
            if (CtrlReg == (int)VnaIndexTypes.VNA3)
            {
                regNum = Convert.ToUInt16(RegisterAddressTypes.VNA3_CONTROL_REGISTER);
                unsafe
                {
                    fixed (UInt32* ptrDebugParam = &DebugData.DebugParameterValues.VNA3ControlRegister)
                    {
                        Byte* darrPtr = (Byte*)ptrDebugParam;
                        for (int i = 0; i < 4; i++)
                        {
                            data[i] = *darrPtr++;
                        }
                    }
                }
            }

            // An unmatched CtrlReg sends nothing and still returns true. A caller cannot tell it
            // apart from a successful write.
            if (regNum != 0)
            {
                // A failed write returns false at once, with no retry.
                if (!MobiusUSB.WriteUSBData(regNum, ref data, ref dataSize))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets the override registers on the instrument.
        /// </summary>
        /// <param name="CtrlReg">The instrument register to override.</param>
        /// <param name="enable">Enable or disable the register.</param>
        /// <returns></returns>
        public static bool SendOverrideControlRegParameters(int CtrlReg, int enable)
        {
            byte[] data = new byte[4];
            UInt16 regNum = 0;
            int dataSize = 4;

            // Only the value 1 enables. Any other value, such as 2 or -1, takes the disable
            // branch.
            if (enable == 1)
            {
                if (CtrlReg == (int)VnaIndexTypes.VNA1)
                {
                    regNum = Convert.ToUInt16(RegisterAddressTypes.VNA1_OVERRIDE_REG);
                    unsafe
                    {
                        // This copies the override copy of the register, not the value in
                        // DebugParameterValues that SendControlRegParameters sends.
                        fixed (UInt32* ptrDebugParam = &DebugData.DebugOverrideValues.VNA1ControlRegister)
                        {
                            Byte* darrPtr = (Byte*)ptrDebugParam;
                            for (int i = 0; i < 4; i++)
                            {
                                data[i] = *darrPtr++;
                            }
                        }
                    }
                }
                else if (CtrlReg == (int)VnaIndexTypes.VNA2)
                {
                    regNum = Convert.ToUInt16(RegisterAddressTypes.VNA2_OVERRIDE_REG);
                    unsafe
                    {
                        fixed (UInt32* ptrDebugParam = &DebugData.DebugOverrideValues.VNA2ControlRegister)
                        {
                            Byte* darrPtr = (Byte*)ptrDebugParam;
                            for (int i = 0; i < 4; i++)
                            {
                                data[i] = *darrPtr++;
                            }
                        }
                    }
                }
                else if (CtrlReg == (int)VnaIndexTypes.VNA3)
                {
                    regNum = Convert.ToUInt16(RegisterAddressTypes.VNA3_OVERRIDE_REG);
                    unsafe
                    {
                        fixed (UInt32* ptrDebugParam = &DebugData.DebugOverrideValues.VNA3ControlRegister)
                        {
                            Byte* darrPtr = (Byte*)ptrDebugParam;
                            for (int i = 0; i < 4; i++)
                            {
                                data[i] = *darrPtr++;
                            }
                        }
                    }
                }

                // With an unmatched CtrlReg the value write is skipped, but register 287 is still
                // set to 1 below.
                if (regNum != 0)
                {
                    if (!MobiusUSB.WriteUSBData(regNum, ref data, ref dataSize))
                    {
                        return false;
                    }
                }

                // The register value is written before register 287 is set. If the value write
                // fails, the method returns before 287 is touched. dataSize is cut to 1 so only
                // data[0] goes out.
                data[0] = 1;
                dataSize = 1;
                if (!MobiusUSB.WriteUSBData(287, ref data, ref dataSize))
                {
                    return false;
                }
            }
            else
            {
                // dataSize is still 4 here, so four bytes are written: data[0] and three more that
                // are zero from the array's creation. No override register value is sent in this
                // path.
                data[0] = 0;
                if (!MobiusUSB.WriteUSBData(287, ref data, ref dataSize))
                {
                    return false;
                }
            }
            return true;

        }

        /// <summary>
        /// Enables debug data output on the instrument.
        /// </summary>
        /// <param name="enable"> 1 enable, 0 disable</param>
        /// <returns></returns>
        public static bool EnableDebugDataOutput(int enable)
        {
            byte[] dataOut = new byte[1];
            int size = 1;

            // Only 0 disables. Any other value, including negatives, writes 0xFF.
            if (enable == 0)
            {
                dataOut[0] = 0;
            }
            else
            {
                dataOut[0] = 0xFF;
            }
            // A single byte is written to register 64, and the result of the write becomes the
            // return value.
            if (!MobiusUSB.WriteUSBData(64, ref dataOut, ref size))
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
