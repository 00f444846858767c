using System;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary; 
using CalibrationLibrary;

namespace CalibrationApplication
{
    /// <summary>
    /// Data container class for serializing manufacturing data.
    /// </summary>
    [Serializable]
    public class VesuviusSerializedCalData
    {
        /// <summary>
        /// Structure declaration for temperature and checksum values.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct KFactorGainStruct
        {

            /// <summary>
            /// The field sizes add up to the 64 bytes held in _SizeOfKGainStruct: six floats (24),
            /// two ushorts (4), the time stamp (24) and three Int32 (12). Keep Pack = 1 and this
            /// field order so the two stay in step.
            /// </summary>
            public float cmplx_10dB_r;
            public float cmplx_10dB_i;
            public float cmplx_20dB_r;
            public float cmplx_20dB_i;
            public float cmplx_30dB_r;
            public float cmplx_30dB_i;
            
            public ushort TemperatureSensor;
            public ushort Reserved;
            
            public TIME_STAMP_STRUCT time_stamp;
            public Int32 Checksum;
            public Int32 Reserved2;
            public Int32 Reserved3;

        }

        /// <summary>
        /// Structure declaration for time stamp.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TIME_STAMP_STRUCT
        {
            /// <summary>
            /// Six UInt32 fields make 24 bytes, which matches SIZEOF_TimeStamp_VAR in both classes.
            /// </summary>
            public UInt32 Year;
            public UInt32 Date;
            public UInt32 Month;
            public UInt32 Hour;
            public UInt32 Minute;
            public UInt32 Second;
        }

        /// <summary>
        /// Restricts deserialization to the calibration data types.
        /// </summary>
        private sealed class CalDataBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only VesuviusSerializedCalData and the types nested in it (full names with a "+"
                // suffix) are resolved. Any other type name in the stream stops deserialization
                // with an exception.
                Type allowedType = typeof(VesuviusSerializedCalData);
                if (typeName == allowedType.FullName || typeName.StartsWith(allowedType.FullName + "+", StringComparison.Ordinal))
                {
                    return allowedType.Assembly.GetType(typeName);
                }
                throw new SerializationException("Unexpected type in calibration file.");
            }
        }

        public byte[] serializableData;

        /// <summary>
        /// Contains the number of bytes in the flat power structure.
        /// </summary>
        private UInt32 _numberOfFlatPowerBytes; 

        /// <summary>
        /// Contains the number of bytes in the K Factor gain structure.
        /// </summary>
        private int _SizeOfKGainStruct = 64;
        
        /// <summary>
        /// File path for calibration values.
        /// </summary>
        string sFilePath = Environment.GetEnvironmentVariable("ALLUSERSPROFILE") + NI_DIRECTORY + "Cal.out"; 

        /// <summary>
        /// Constant strings to FlatPwrCaFile
        /// </summary>
        private const string NI_DIRECTORY = "\\Application Data\\National Instruments\\NI-VNA\\";

        /// <summary>
        /// Size of the time stamp in bytes.
        /// </summary>
        public const int SIZEOF_TimeStamp_VAR = 24;

        /// <summary>
        /// K-Factor gain values serialized with the calibration data.
        /// </summary>
        public KFactorGainStruct KFGains; 

        /// <summary>
        /// Overloaded constructor that instantiates the data structures.
        /// </summary>
        /// <param name="numberOfFlatPowerBytes">Number of bytes in the flat power structure.</param>
        public VesuviusSerializedCalData(int numberOfFlatPowerBytes)
        {
            // A negative count fails here with an exception before the size is stored.
            serializableData = new byte[numberOfFlatPowerBytes];
            _numberOfFlatPowerBytes = (UInt32)numberOfFlatPowerBytes;
            KFGains.cmplx_10dB_i = 0.0f;
            KFGains.cmplx_10dB_r = 0.0f;
            KFGains.cmplx_20dB_i = 0.0f;
            KFGains.cmplx_20dB_r = 0.0f;
            KFGains.cmplx_30dB_i = 0.0f;
            KFGains.cmplx_30dB_r = 0.0f;
        }

        /// <summary>
        /// Default constructor that instantiates the data structures.
        /// </summary>
        public VesuviusSerializedCalData()
        {
            // This constructor leaves serializableData null until a caller assigns it.
            _numberOfFlatPowerBytes = 0;
            KFGains.cmplx_10dB_i = 0.0f;
            KFGains.cmplx_10dB_r = 0.0f;
            KFGains.cmplx_20dB_i = 0.0f;
            KFGains.cmplx_20dB_r = 0.0f;
            KFGains.cmplx_30dB_i = 0.0f;
            KFGains.cmplx_30dB_r = 0.0f;
        }

        /// <summary>
        /// Serializes the class data.
        /// </summary>
        public void Serialize()
        {
            // Every failure, including I/O errors, is passed on to the caller, so Cal.out is never
            // taken as written when it was not.
            try
            {
                //The directory must exist before the file can be written
                if (!Directory.Exists(Environment.GetEnvironmentVariable("ALLUSERSPROFILE") + NI_DIRECTORY)) 
                {
                    System.IO.Directory.CreateDirectory(Environment.GetEnvironmentVariable("ALLUSERSPROFILE") + NI_DIRECTORY);
                }
                // FileMode.Create replaces any existing calibration file at sFilePath. The file is
                // closed also when writing fails.
                using (FileStream fileOutput = new FileStream(sFilePath, FileMode.Create))
                {
                    BinaryFormatter binaryFormat = new BinaryFormatter();
                    binaryFormat.Serialize(fileOutput, this);
                }
            }
            catch (Exception ex)
            {
                throw new IOException("The calibration data was not saved: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Deserializes the class internal data.
        /// </summary>
        /// <returns></returns>
        public VesuviusSerializedCalData DeSerialize()
        {
            VesuviusSerializedCalData p;

            // A missing file, an unreadable file or a disallowed type all lead to a null return,
            // not an exception.
            try
            {
                // The file is closed also when deserialization throws.
                using (FileStream fs = new FileStream(sFilePath, FileMode.Open))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    // The binder has to be set before Deserialize so that the type check applies
                    // to every object in the file.
                    bf.Binder = new CalDataBinder();
                    p = (VesuviusSerializedCalData)bf.Deserialize(fs);
                }
            }
            catch
            {
                p = null;
            }
            return p;
        }

        /// <summary>
        /// Returns the number of bytes in the flat power structure.
        /// </summary>
        public UInt32 NumFlatPowerCalBytes
        {
            get { return _numberOfFlatPowerBytes; }
        }

        /// <summary>
        /// Returns the number of bytes in the K Factor Gain structure.
        /// </summary>
        public int NumKGainBytes
        {
            get { return _SizeOfKGainStruct; }
        }
        
        /// <summary>
        /// Sets the values of the Gains Structure used to set or get temperature and checksum values.
        /// </summary>
        /// <param name="kfGains"></param>
        /// <returns></returns>
        public bool SetKFGains(KFactorGainStruct kfGains)
        {
            // The struct is copied by value, and the method always returns true.
            KFGains = kfGains;
            return true;
        }
             
    }
}
