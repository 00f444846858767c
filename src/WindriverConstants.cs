namespace CalibrationApplication
{
    /// <summary>
    /// The instrument's register map and the message codes it takes. Register values are
    /// register-RAM addresses; a multi-byte register takes the addresses after it (sizes in the
    /// comments). Addresses 0 to 5 are written when DataFilter starts, and 64 and 287 belong to
    /// DebugData, so no register sits there. Message code 19 is the gain correction request.
    /// </summary>
    public enum WindriverConstants
    {
        #region Register addresses
        WAIT_FLAG = 8,
        STOP_FLAG = 9,
        BUFFER_FULL = 10,
        PHASE_SW = 11,
        GAIN_SETTING = 12,
        CAL_MODE = 13,
        IF_CAL_FLAG = 14,
        USE_PWR_CONTROL = 15,
        MOBIUS_MODE = 16,
        OUTPUT_POWER_LEVEL = 17,
        BUSY = 18,
        BULK_ENDPOINT_IN_PROGRESS = 19,
        SRC_PWR_LVL = 20,           // 2 bytes
        FIRMWARE_VERSION = 22,      // 2 bytes
        TEMP_LOW = 24,              // 2 bytes
        SH_WAIT = 26,               // 2 bytes
        LOCK_DETECT_DELAY = 28,     // 2 bytes
        SERIAL_NUMBER = 32,         // 4 bytes
        STOP_FREQ = 36,             // 4 bytes
        OUTPUT_ATTENUATION = 40,    // 6 bytes
        DATA_FIFO = 96,             // 17 bytes
        #endregion Register addresses

        #region Message codes
        NEW_PROG_LIST = 1,
        STOP = 2,
        VCOCAL = 3,
        REF_CORRECTION = 4,
        SEND_PWR_LVL_CAL_VALUES = 5,
        SET_TIME_STAMP = 6,
        SETCALNUM = 7,
        SET_SINGLE_FREQ = 8,
        SINGLE_READING = 9,
        DEBUG_OUTPUT = 10,
        OUTPUT_VALUES = 11,
        POWER_LEVEL_CAL = 12,
        TEMP_SENSOR = 13,
        NEG_IF_CAL = 14
        #endregion Message codes
    }

    /// <summary>
    /// The instrument's three VNA control registers, numbered as DebugData's callers pass them.
    /// </summary>
    public enum VnaIndexTypes
    {
        VNA1 = 1,
        VNA2,
        VNA3
    }

    /// <summary>
    /// Register-RAM addresses of the VNA control and override registers, 4 bytes each.
    /// </summary>
    public enum RegisterAddressTypes
    {
        VNA1_CONTROL_REGISTER = 128,
        VNA2_CONTROL_REGISTER = 132,
        VNA3_CONTROL_REGISTER = 136,
        VNA1_OVERRIDE_REG = 140,
        VNA2_OVERRIDE_REG = 144,
        VNA3_OVERRIDE_REG = 148
    }
}
