/*
 * Runs a flat power calibration as one page of a wizard. The Start button launches a worker
 * thread, which connects to and zeros a USB power sensor, then downloads firmware to the
 * instrument and connects to it through IMobius. The worker then steps through the HIGH, LOW and
 * MEDIUM output levels. At each level it measures one or two reference power points at every
 * frequency in VSV_Frequencies, adjusting the output attenuator until the averaged sensor reading
 * lands near the target, and derives the level's other power points from the measured row. Results
 * collect in the shared FPC table and are logged row by row to a CSV file; at the end the table is
 * time-stamped, checksummed and serialized. Control updates from the worker go through handlers
 * that repost themselves to the UI thread with BeginInvoke, and a separate Send Cal Data button
 * sends stored calibration bytes to the instrument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using CalibrationLibrary;


namespace CalibrationApplication
{
    /// <summary>
    /// Run state lives in fields (FPC, the two drivers, the task-list dictionaries, the attenuator
    /// start value), so the worker thread and the UI handlers share it.
    /// </summary>
    public class p5_Cal_List : PageBase
    {
        #region Globals
        /// <summary>
        /// Size of VSV_Powers. Both power-list builders cap their point counts at this value, so
        /// they never write past the end of the array.
        /// </summary>
        private const Int32 VSV_MAX_NUMPWRPOINTS = 20;
        /// <summary>
        /// Start and stop powers in dBm and point counts for each output level. The discrete lists
        /// in calPwrListDiscrete use the start and stop values as their first and last entries.
        /// </summary>
        private const Double VSV_HP_STRTPWR = -14.0;
        private const Double VSV_HP_STOPPWR = 10.0;
        private const Int32 VSV_HP_PWRPTS = 20;
        private const Double VSV_LP_STRTPWR = -35.0;
        private const Double VSV_LP_STOPPWR = -28.0;
        private const Int32 VSV_LP_PWRPTS = 15;
        private const Double VSV_MP_STRTPWR = -32.0;
        private const Double VSV_MP_STOPPWR = -6.0;
        private const Int32 VSV_MP_PWRPTS = 20;
        /// <summary>
        /// 20 + 15 + 20 = 55. The progress calculation divides the bar over this many power rows
        /// for each frequency.
        /// </summary>
        private const Int32 VSV_TOTAL_PWRPTS = VSV_HP_PWRPTS + VSV_LP_PWRPTS + VSV_MP_PWRPTS;
        /// <summary>
        /// Frequency scales: the table, the log and the instrument take frequencies in steps of
        /// 10 Hz, TEN_HZ_PER_MHZ to a megahertz; the sensor takes gigahertz.
        /// </summary>
        private const UInt32 TEN_HZ_PER_MHZ = 100000;
        /// <summary>
        /// Divides MHz values into the GHz the sensor driver takes.
        /// </summary>
        private const UInt32 MHZ_PER_GHZ = 1000;
        /// <summary>
        /// Output level codes. The run passes them to WriteOutputLevel and uses them as the bounds
        /// of the level loop, so levels run HIGH, LOW, MEDIUM. Minus one, each code is the level's
        /// slot in FwdFlatPowerCal.PwrCal.
        /// </summary>
        private const UInt32 OUTPUT_POWER_HIGH = 1;
        private const UInt32 OUTPUT_POWER_LOW  = 2;
        private const UInt32 OUTPUT_POWER_MEDIUM = 3;
        // calibration routine globals
        public LogForm frmSessionLog;
        /// <summary>
        /// Set by the Send Cal Data handler: true when the forward transfer reports success, false
        /// otherwise.
        /// </summary>
        public Boolean calDataSendSucess;
        // list of calibration frequencies in MHz
        public static Double[] VSV_Frequencies = 
            {   10, 
                46.87499, 46.875, 
                93.74999, 93.75, 
                187.49999, 187.5, 
                250, 
                312.5, 
                374.99999, 375, 
                412.5, 
                450, 
                487.5, 
                525, 
                562.5, 
                600, 
                637.5,
                675, 
                712.5, 
                749.99999, 750, 
                843.75,
                937.5,
                1031.25,
                1125,
                1218.75,
                1312.5,
                1406.25,
                1499.99999, 1500, 
                1615.3846,
                1730.7692,
                1846.1538,
                1961.5384,
                2076.923,
                2192.3076,
                2307.6922,
                2423.0768,
                2538.4614,
                2653.846,
                2769.2306,
                2884.6152,
                2999.99999, 3000, 3000.00001,
                3054.54875, 3109.0975, 3163.64625, 3218.195, 3272.74375, 3327.2925, 3381.84125, 3436.39, 3490.93875,
                3545.4875, 3600.03625, 3654.585, 3709.13375, 3763.6825, 3818.23125, 3872.78, 3927.32875, 3981.8775, 
                4036.42625, 4090.975, 4145.52375, 4200.0725, 4254.62125, 4309.17, 4363.71875, 4418.2675, 4472.81625,
                4527.365, 4581.91375, 4636.4625, 4691.01125, 4745.56, 4800.10875, 4854.6575, 4909.20625, 4963.755, 
                5018.30375, 5072.8525, 5127.40125, 5181.95, 5236.49875, 5291.0475, 5345.59625, 5400.145, 5454.69375,
                5509.2425, 5563.79125, 5618.34, 5672.88875, 5727.4375, 5781.98625, 5836.535, 5891.08375, 6000
            };
        
        /// <summary>
        /// This public count is separate from the table. The run counts frequencies with
        /// VSV_numFreqPoints instead.
        /// </summary>
        public Int32 numFreqPoints = 61;
        
        /// <summary>
        /// Taken from the table length when the page is built. It bounds every frequency loop,
        /// scales the progress bar and is written to FwdFlatPowerCal.FreqPoints.
        /// </summary>
        private int VSV_numFreqPoints = VSV_Frequencies.Length;
        /// <summary>
        /// Target powers in dBm for the current level, refilled by calPwrListDiscrete at the start
        /// of each level. Entries past VSV_numPwrPoints keep whatever an earlier level left there.
        /// </summary>
        private Double[] VSV_Powers = new Double[VSV_MAX_NUMPWRPOINTS];
        /// <summary>
        /// Count of valid entries in VSV_Powers for the current level. It also bounds the power
        /// loop.
        /// </summary>
        private int  VSV_numPwrPoints;

        public Int32 numPwrPoints;
        public Double[] Powers;
        public Double[] Frequencies;
        
        /// <summary>
        /// Checked after each frequency point and again before the final save. When it is set, the
        /// run asks whether to stop; the prompts and each new run clear it.
        /// </summary>
        private Boolean bCancel;
        /// <summary>
        /// The calibration run's thread. Start Power Cal starts no second run while it is alive.
        /// </summary>
        private Thread myThread;

        /// <summary>
        /// Sensor driver and instrument interface. Only the four-argument constructor assigns them,
        /// and both the calibration run and Send Cal Data call through them.
        /// </summary>
        private USBPowerSensorLibrary.USBPowerSensorDriver psDriver;
        private IMobius MobiusUSB;
        /// <summary>
        /// Cleared just before each firmware check, so the run and the send both download firmware
        /// every time.
        /// </summary>
        public Boolean FirmwareLoaded;

        /// <summary>
        /// Selects how a task row is drawn. MAIN_ITEM rows are bold with 20 pixels of extra space
        /// above; SUB_ITEM rows use the regular font.
        /// </summary>
        private enum CAL_FONTS
        {
            MAIN_ITEM,
            SUB_ITEM
        }
        /// <summary>
        /// Task rows keyed by position. populatePanel turns each key into the label name suffix
        /// that ChangeTaskImageHandler later looks up.
        /// </summary>
        private Dictionary<Int32, String> listItems = new Dictionary<int, String>();
        private Dictionary<Int32, CAL_FONTS> listFonts = new Dictionary<int, CAL_FONTS>();
        private Dictionary<Int32, String> listImages = new Dictionary<int, String>();

        /// <summary>
        /// Needs a subscriber before a run starts. The worker calls it with
        /// RetreiveItem.comportNumber and casts the reply to String to get the sensor's port.
        /// </summary>
        public event RetreiveListDelegate retreiveListEvent;

        /// <summary>
        /// The numeric values double as image indexes into imageList1 (0 fail, 1 pass, 2 progress,
        /// 3 blank, 4 skipped). Reordering the enum or the image list breaks the status icons.
        /// </summary>
        public enum TASK_STATUS
        {
            FAILED,
            PASSED,
            IN_PROGRESS,
            BLANK,
            SKIPPED
        };

        /// <summary>
        /// Selects which progress controls UpdateProgressPanelControlsHandler changes. UPDATE_ALL
        /// sets visibility, both texts and the bar value in one call.
        /// </summary>
        public enum PANEL_UPDATES
        {
            UPDATE_VISIBLE,
            UPDATE_FREQ,
            UPDATE_POWER,
            UPDATE_PBAR,
            UPDATE_PBAR_FREQ,
            UPDATE_ALL,
            UPDATE_ATTEN
        };

        // thread delegates

        public delegate void UpdateTaskImageDelegate(Int32 index, TASK_STATUS status);
        /// <summary>
        /// Each delegate's signature matches the handler that reposts itself through it with
        /// BeginInvoke.
        /// </summary>
        public delegate void updateProgressPanelControlsDelegate(PANEL_UPDATES updateType, Boolean isVisible, Int32 newValue, String newFrequencyText, String newPowerText);
        public delegate void PopulatePanelDelegate(Label newLabel);
        public delegate object RetreiveListDelegate(RetreiveItem currentItem);

        public delegate void SetSendCalbtnEnaDelegate(Boolean Enabled);
        public delegate void appendNewTextDelegate(String newText);

        /// <summary>
        /// Calibration table filled by the run. At run start it is replaced by the deserialized
        /// copy when that copy carries data. At the end it is time-stamped, checksummed and
        /// serialized.
        /// </summary>
        private FlatPwrCalData FPC = new FlatPwrCalData();

        /// <summary>
        /// In the code shown, this selects only the fwd_ or rev_ prefix of the CSV name; the run
        /// writes FwdFlatPowerCal whatever its value.
        /// </summary>
        public CalibrationLibrary.SweepDirection calibrationPort = SweepDirection.FORWARD;
        /// <summary>
        /// Starting attenuator count: 170 when the page is built. calPwrListDiscrete then
        /// overwrites it with each level's start value (250, 100 or 130), so a later run's first
        /// attenuation write uses the last level's value.
        /// </summary>
        private UInt16 INITIAL_DAC_VALUE = 170;
        /// <summary>
        /// Clamp range for attenuator counts. Steps are snapped to multiples of 5, and 315 is
        /// itself one, so a clamped count stays on that grid.
        /// </summary>
        private const UInt16 MAX_ATT = 315;
        private const UInt16 MIN_ATT = 0;
        /// <summary>
        /// Attenuator counts per dB of output power.
        /// </summary>
        private const Double ATTEN_COUNTS_PER_DB = 10.0;
        /// <summary>
        /// Byte buffers for the instrument transfer. btnSendCalData_Click replaces fpcDataFwd with
        /// the deserialized data array.
        /// </summary>
        public Byte[] fpcDataFwd = new Byte[1398];
        public Byte[] fpcDataRev = new Byte[1398];

        #endregion Globals

        #region Constructors
        /// <summary>
        /// Leaves MobiusUSB and psDriver null, so a calibration run or a send needs the
        /// four-argument constructor.
        /// </summary>
        public p5_Cal_List(WizardFormBase parent)
            : base(parent)
        {
            InitializeComponent();
            Init();
        }

        /// <summary>
        /// Builds the controls and task list first, then stores the sensor and instrument drivers
        /// the run will use.
        /// </summary>
        public p5_Cal_List(WizardFormBase parent, WizardPageType pageType, IMobius iMobiusUSB, USBPowerSensorLibrary.USBPowerSensorDriver psDriverParent)
            : base(parent, pageType)
        {
            InitializeComponent();
            Init();
            MobiusUSB = iMobiusUSB;
            psDriver = psDriverParent;
        }

        /// <summary>
        /// Sets the wizard button states and builds the task rows. InitializeList has to run before
        /// populatePanel, which reads the dictionaries it fills.
        /// </summary>
        private void Init()
        {
            bCancel = false;
            pb_PreviousButtonEnabled = true;
            pb_NextButtonEnabled = false;
            pb_HelpButtonEnabled = false;
            btnSendCalData.Enabled = false;
            // Progress is counted in steps out of 20000. The run's closing stages post fixed
            // values from 17000 to 19950 against this maximum.
            progressBar1.Maximum = 20000;
            InitializeList();
            populatePanel();
            // Created once here and shown when the task panel is double-clicked. The enabled timer
            // belongs to LogForm.
            frmSessionLog = new LogForm();
            frmSessionLog.EnableTimer = true;

        }

        /// <summary>
        /// Adds eight rows, keys 0 to 7 in order. fontIndex advances only on the listFonts call, so
        /// each text and its style share one key. The run's status indexes 0 to 6 refer to these
        /// positions.
        /// </summary>
        private void InitializeList()
        {
            Int32 fontIndex = 0;
            listItems.Add(fontIndex, "Establishing Communication with Sensor");
            listFonts.Add(fontIndex++, p5_Cal_List.CAL_FONTS.MAIN_ITEM);
            listItems.Add(fontIndex, "Obtaining Sensor Information");
            listFonts.Add(fontIndex++, p5_Cal_List.CAL_FONTS.SUB_ITEM);
            listItems.Add(fontIndex, "Zeroing Sensor");
            listFonts.Add(fontIndex++, p5_Cal_List.CAL_FONTS.SUB_ITEM);
            listItems.Add(fontIndex, "Establishing Communication with Instrument");
            listFonts.Add(fontIndex++, p5_Cal_List.CAL_FONTS.MAIN_ITEM);
            listItems.Add(fontIndex, "Loading Firmware to Board");
            listFonts.Add(fontIndex++, p5_Cal_List.CAL_FONTS.SUB_ITEM);
            listItems.Add(fontIndex, "Connecting to Instrument");
            listFonts.Add(fontIndex++, p5_Cal_List.CAL_FONTS.SUB_ITEM);
            listItems.Add(fontIndex, "Calibrating...");
            listFonts.Add(fontIndex++, p5_Cal_List.CAL_FONTS.MAIN_ITEM);
            listItems.Add(fontIndex, "Programming Nios...");
            listFonts.Add(fontIndex++, p5_Cal_List.CAL_FONTS.MAIN_ITEM);

        }

        #endregion Constructors

        #region Methods
        private void button1_Click(object sender, EventArgs e)
        {
            // A press while a run is going is ignored, so that one run alone drives the sensor,
            // the instrument and FPC.
            if (myThread != null && myThread.IsAlive)
            {
                return;
            }
            // Clears any cancel request left from an earlier run before the new one starts.
            bCancel = false;         
            // A plain Thread is a foreground thread unless IsBackground is set, so the process
            // stays alive until InitiateCalProcessNewMethod returns.
            myThread = new Thread(InitiateCalProcessNewMethod );
            myThread.Start();     
        }


        /// <summary>
        /// Builds the name from the direction and local time to the minute. With no folder given,
        /// the file lands in the working directory. A second run in the same minute and direction
        /// gets the same name, and the run's StreamWriter (append false) overwrites that file.
        /// </summary>
        private string CreateFileName(CalibrationLibrary.SweepDirection sweepd)
        { // create the .csv filename  mmdd_hhmm.csv 
            string fileName;
            DateTime myDT = DateTime.Now;
            // Each date and time part takes two digits. Example: Jan 11 at 14:05 gives "0111_1405".
            string tstamp  = myDT.Month.ToString("00") + myDT.Day.ToString("00") + "_" + myDT.Hour.ToString("00") + myDT.Minute.ToString("00");
            // FORWARD gets the prefix "fwd_" and any other direction "rev_". For example, FORWARD
            // at 14:05 on Jan 11 gives fwd_0111_1405.csv.
            if (sweepd == SweepDirection.FORWARD)
            {
                fileName = "fwd_" + tstamp + ".csv";
            }
            else
            {
                fileName = "rev_" + tstamp + ".csv";
            }
            
            return fileName;
        }


        /// <summary>
        /// Fills PowLst with PwrPts evenly spaced powers from the level's start power to its stop
        /// power, sets PwrPts and returns the level's name. An unknown level falls back to the HIGH
        /// settings.
        /// </summary>
        private string calPwrList(UInt32 PwrLvl, ref Double[] PowLst, ref Int32 PwrPts)
        {
            Double strtspower, endpower, Dpower;
            Int32 ii;
            string pwrlvlstring;

            switch (PwrLvl)
            {
                case (OUTPUT_POWER_HIGH):
                    {
                        strtspower = VSV_HP_STRTPWR;
                        endpower = VSV_HP_STOPPWR;
                        PwrPts = VSV_HP_PWRPTS;
                        pwrlvlstring = "HIGH_PWR";
                        break;
                    }
                case (OUTPUT_POWER_MEDIUM):
                    {
                        strtspower = VSV_MP_STRTPWR;
                        endpower = VSV_MP_STOPPWR;
                        PwrPts = VSV_MP_PWRPTS;
                        pwrlvlstring = "MEDIUM_PWR";
                        break;
                    }
                case (OUTPUT_POWER_LOW):
                    {
                        strtspower = VSV_LP_STRTPWR;
                        endpower = VSV_LP_STOPPWR;
                        PwrPts = VSV_LP_PWRPTS;
                        pwrlvlstring = "LOW_PWR";
                        break;
                    }
                default:
                    {
                        strtspower = VSV_HP_STRTPWR;
                        endpower = VSV_HP_STOPPWR;
                        PwrPts = VSV_HP_PWRPTS;
                        pwrlvlstring = "HIGH_PWR";
                        break;
                    }
            }

            // The cap keeps the loop below inside PowLst, which the run sizes at
            // VSV_MAX_NUMPWRPOINTS.
            if (PwrPts > VSV_MAX_NUMPWRPOINTS)
            {
                PwrPts = VSV_MAX_NUMPWRPOINTS;
            }
            // Spacing between points. For HIGH: (10 − (−14)) / (20 − 1) = 24 / 19 ≈ 1.263 dB.
            Dpower = (endpower - strtspower) / (PwrPts - 1);
            Double PwrLvlInt = strtspower;

            for (ii = 0; ii < PwrPts; ii++)
            {
                PowLst[ii] = PwrLvlInt;
                PwrLvlInt += Dpower;
            }
            // Sets the last entry to the stop power exactly, so rounding error from adding Dpower
            // repeatedly cannot leave it slightly off.
            PowLst[PwrPts - 1] = endpower;
            return pwrlvlstring;
        }

        /// <summary>
        /// Fills PowLst with a fixed list for the level, sets the point count, the reference index
        /// and INITIAL_DAC_VALUE, and returns the level's name. The reference index picks the row
        /// the run measures; every other row of the level is derived from measured rows.
        /// </summary>
        private string calPwrListDiscrete(UInt32 PwrLvl, ref Double[] PowLst, ref Int32 PwrPts, ref Int32 myCalLevelIdx)
        {
            Double strtspower, endpower;

            string pwrlvlstring;

            switch (PwrLvl)
            {
                case (OUTPUT_POWER_HIGH):
                    {   
                        // HIGH: −14.0 to −6.0 dBm in 0.5 dB steps (indexes 0–16), then −4.0, 5.0
                        // and 10.0. The run measures index 17 (−4.0 dBm) first and then index 18.
                        strtspower = VSV_HP_STRTPWR;
                        endpower = VSV_HP_STOPPWR;
                        PwrPts = VSV_HP_PWRPTS;
                        pwrlvlstring = "HIGH_PWR";
                        if (PwrPts > VSV_MAX_NUMPWRPOINTS)
                        {
                            PwrPts = VSV_MAX_NUMPWRPOINTS;
                        }
                        PowLst[0] = strtspower;   //-14.0 dBm
                        PowLst[1] = -13.5;
                        PowLst[2] = -13.0;
                        PowLst[3] = -12.5;
                        PowLst[4] = -12.0;
                        PowLst[5] = -11.5;
                        PowLst[6] = -11.0;
                        PowLst[7] = -10.5;
                        PowLst[8] = -10.0;
                        PowLst[9] = -9.5;
                        PowLst[10] = -9.0;
                        PowLst[11] = -8.5;
                        PowLst[12] = -8.0;
                        PowLst[13] = -7.5;
                        PowLst[14] = -7.0;
                        PowLst[15] = -6.5;
                        PowLst[16] = -6.0;  
                        PowLst[17] = -4.0; 
                        PowLst[18] = 5.0;
                        PowLst[19] = endpower;
                        myCalLevelIdx = 17;
                        // Writes a shared field: right after this call, the run copies it into
                        // fwdAtten and eventualAtten as the level's starting attenuator count.
                        INITIAL_DAC_VALUE = 250;
                        break;
                    }
                case (OUTPUT_POWER_MEDIUM):
                    {
                        // MEDIUM: −32.0 dBm, then −16.0 to −14.0 in 1 dB steps, −13.5 to −6.5 in
                        // 0.5 dB steps, and −6.0 last. Index 1 (−16.0 dBm) is the measured point.
                        strtspower = VSV_MP_STRTPWR;
                        endpower = VSV_MP_STOPPWR;
                        PwrPts = VSV_MP_PWRPTS;
                        pwrlvlstring = "MEDIUM_PWR";
                        if (PwrPts > VSV_MAX_NUMPWRPOINTS)
                        {
                            PwrPts = VSV_MAX_NUMPWRPOINTS;
                        }
                        PowLst[0] = strtspower;   //-32.0 dBm
                        PowLst[1] = -16.0;
                        PowLst[2] = -15.0;
                        PowLst[3] = -14.0;
                        PowLst[4] = -13.5;
                        PowLst[5] = -13.0;
                        PowLst[6] = -12.5;
                        PowLst[7] = -12.0;
                        PowLst[8] = -11.5;
                        PowLst[9] = -11.0;
                        PowLst[10] = -10.5;
                        PowLst[11] = -10.0;
                        PowLst[12] = -9.5;
                        PowLst[13] = -9.0;
                        PowLst[14] = -8.5;
                        PowLst[15] = -8.0;
                        PowLst[16] = -7.5;
                        PowLst[17] = -7.0;  
                        PowLst[18] = -6.5;  
                        PowLst[19] = endpower;   
                        myCalLevelIdx = 1;
                        INITIAL_DAC_VALUE = 130;
                        break;
                    }
                case (OUTPUT_POWER_LOW):
                    {
                        // LOW: 15 points from −35.0 to −28.0 dBm in 0.5 dB steps; index 2 (−34.0
                        // dBm) is the measured point. Entries 15–19 of PowLst keep the previous
                        // level's values.
                        strtspower = VSV_LP_STRTPWR;
                        endpower = VSV_LP_STOPPWR;
                        PwrPts = VSV_LP_PWRPTS;
                        pwrlvlstring = "LOW_PWR";
                        if (PwrPts > VSV_MAX_NUMPWRPOINTS)
                        {
                            PwrPts = VSV_MAX_NUMPWRPOINTS;
                        }
                        PowLst[0] = strtspower;   //-35.0 dBm
                        PowLst[1] = -34.5;
                        PowLst[2] = -34.0;
                        PowLst[3] = -33.5;
                        PowLst[4] = -33.0;
                        PowLst[5] = -32.5;
                        PowLst[6] = -32.0;
                        PowLst[7] = -31.5;
                        PowLst[8] = -31.0;
                        PowLst[9] = -30.5;
                        PowLst[10]= -30.0;
                        PowLst[11]= -29.5;
                        PowLst[12]= -29.0;
                        PowLst[13]= -28.5;
                        PowLst[14]= endpower;   //-28.0 dBm
                        myCalLevelIdx = 2;
                        INITIAL_DAC_VALUE = 100;
                        break;
                    }
                default:
                    {
                        // Any other level sets only the HIGH bounds, count and name. PowLst,
                        // myCalLevelIdx and INITIAL_DAC_VALUE keep their earlier values.
                        strtspower = VSV_HP_STRTPWR;
                        endpower = VSV_HP_STOPPWR;
                        PwrPts = VSV_HP_PWRPTS;
                        pwrlvlstring = "HIGH_PWR";
                        break;
                    }
            }

            return pwrlvlstring;
        }



        private void InitiateCalibrationProcess()
        {     
        }


        /// <summary>
        /// Body of the worker thread. Each setup step marks its task row in progress and then
        /// passed or failed. A failed sensor connect, firmware download or instrument connect
        /// closes the CSV, stops and disconnects the sensor if it was connected, and returns. Any
        /// prompt the user cancels throws OperationCanceledException to the first catch; any other
        /// exception goes to the second.
        /// </summary>
        private void InitiateCalProcessNewMethod()
        {
            // The log is opened outside the try, so each exit path below closes it itself.
            StreamWriter sw = new StreamWriter(CreateFileName(calibrationPort), false);

            // Starts from the saved table when DeSerialize returns one that carries data, so cells
            // this run does not rewrite keep their saved values. Otherwise the fresh
            // FlatPwrCalData stays.
            FlatPwrCalData myClassFPC = FPC.DeSerialize();
            if (myClassFPC.clsSerialize != null)
            {
                FPC = myClassFPC;
            }
            FPC.FwdFlatPowerCal.FreqPoints = (UInt16) VSV_numFreqPoints;

            #region Try loop start
            try
            {
                // try connecting to the power sensor
                ChangeTaskImageHandler(0, TASK_STATUS.IN_PROGRESS);
                Thread.Sleep(250);
                // The port name comes from the retreiveListEvent subscriber. A false result from
                // USBPS_Connect ends the run before any instrument step.
                if (psDriver.USBPS_Connect((String)retreiveListEvent(RetreiveItem.comportNumber)))
                {
                    ChangeTaskImageHandler(0, TASK_STATUS.PASSED);
                }

                else
                {
                    // failed to connect to the power sensor: the run stops, like the other failed
                    // steps
                    ChangeTaskImageHandler(0, TASK_STATUS.FAILED);
                    sw.Close();
                    return;
                }
                Thread.Sleep(100);

               
                ChangeTaskImageHandler(1, TASK_STATUS.IN_PROGRESS);
                Thread.Sleep(250);
                // Sensor start-up sequence: a start with false, a plain start, an identity request
                // and a temperature read, with a pause after each command before the next.
                psDriver.USBPS_SendStart(false);
                Thread.Sleep(500);
                psDriver.USBPS_SendStart();
                Thread.Sleep(500);
                psDriver.USBPS_RequestIDN();
                Thread.Sleep(500);
                psDriver.USBPS_GetTemperature();
                Thread.Sleep(50);
                ChangeTaskImageHandler(1, TASK_STATUS.PASSED);

                ChangeTaskImageHandler(2, TASK_STATUS.IN_PROGRESS);
                Thread.Sleep(250);
                // These dialogs run on the worker thread and block it until dismissed. The sensor
                // is zeroed while disconnected from the instrument, and the run goes on only after
                // the user confirms it is back on port 1.
                MessageBox.Show("Prepare for power sensor zero cal.\nDisconnect the power sensor from the VNA", "Power Sensor Zero Cal");
                psDriver.USBPS_ZeroSensor();
                ChangeTaskImageHandler(2, TASK_STATUS.PASSED);
                MessageBox.Show("Ready to calibrate the VNA\nConnect the power sensor to the VNA Source PORT 1.", "Power Sensor Zero Cal Complete");

                ChangeTaskImageHandler(3, TASK_STATUS.IN_PROGRESS);
                
                //check for firmware version and download if necessary
                this.FirmwareLoaded = false;
                if (!this.FirmwareLoaded)
                {
                    // A failed download stops and disconnects the sensor and ends the run, leaving
                    // the CSV empty because the header is not yet written.
                    if (!MobiusUSB.DownloadUSBFirmware())
                    {
                        ChangeTaskImageHandler(3, TASK_STATUS.FAILED);
                        sw.Close();
                        psDriver.USBPS_SendStop();
                        psDriver.USBPS_Disconnect();
                        return;
                    }
                    this.FirmwareLoaded = true;
                    ChangeTaskImageHandler(3, TASK_STATUS.PASSED);
                }

                ChangeTaskImageHandler(4, TASK_STATUS.IN_PROGRESS);
                
                Thread.Sleep(250);

                if(MobiusUSB.ConnectToMobius())
                {
                    ChangeTaskImageHandler(4, TASK_STATUS.PASSED);
                }
                else
                {


                    ChangeTaskImageHandler(4, TASK_STATUS.FAILED);
                    sw.Close();
                    psDriver.USBPS_SendStop();
                    psDriver.USBPS_Disconnect();
                    return;
                }

                ChangeTaskImageHandler(5, TASK_STATUS.IN_PROGRESS);

                Thread.Sleep(250);
         
                
                
                // this code waits until the version is read before going inside of this  
                
                Int32 myBuildRev    = 0;
                Int32 myDesignRev    = 0;
                Int32 counter;

                // Polls Busy once a second for at most 10 tries, then reads the version numbers
                // whether or not the instrument is still busy.
                for (counter = 0; MobiusUSB.Busy() && (counter < 10); counter++)
                {
                    Thread.Sleep(1000);
                }
              
                MobiusUSB.GetVersionNumbers(ref myBuildRev, ref myDesignRev);


                // Instrument setup before measuring: power control 0, forward measurement, both
                // attenuators at INITIAL_DAC_VALUE with 511 as the third argument, gain type 1,
                // HIGH output and single-frequency mode. Power control goes back to 1 only after a
                // completed run.
                MobiusUSB.WritePowerControl(0);


                MobiusUSB.WriteMeasurementType(MEASUREMENT_DIRECTION.FORWARD);
                MobiusUSB.WriteOutputAttenuation(INITIAL_DAC_VALUE, INITIAL_DAC_VALUE, 511);
                MobiusUSB.WriteGainType(1);
                MobiusUSB.WriteOutputLevel(OUTPUT_POWER_HIGH);
                MobiusUSB.SetSingleFrequency();
                ChangeTaskImageHandler(5, TASK_STATUS.PASSED);
  
                Thread.Sleep(100);
              
                ChangeTaskImageHandler(6, TASK_STATUS.IN_PROGRESS);

                Thread.Sleep(100);
                
                // Shows the progress panel and resets the bar to 0, the frequency text to empty
                // and the power text to "0 dBm".
                UpdateProgressPanelControlsHandler(PANEL_UPDATES.UPDATE_ALL, true, 0, "", "0 dBm");
                // Writes the header row once per run. Each frequency point below adds one
                // seven-column row.
                WriteFileHeader(ref sw);
                // Loop state shared across levels and frequencies. The per-point search flags are
                // reset before each attenuator search.
                String str;
                Double currentFrequency;
                Double oldpowerTgt;
                Double tempRevPwrDiff;
                Double currentPower = 0.0;
                Boolean withinRange = false;
                Boolean bUnderPowerTarget = false;
                Boolean bOverPowerTarget = false;
                Boolean bMinimumAttenReach = false;
                Boolean bMaximumAttenReach = false;
                Double calPwrAdj;
                Double powDeltaAdjVal;
                Double calPwrPtAdjust;
                // jumpAtten stays false in this method, so an in-range reading stores the target
                // plus calPwrPtAdjust rather than the raw reading.
                Boolean jumpAtten = false;
                // passThrough stays true in this method, so each pass of the power loop measures
                // the level's reference row and then fills other rows from it.
                Boolean passThrough = true;
                Int32 calLevelIndx = 0;
                Int32 rev_calAttenuator = 0;
                Int32 rev_estiPower = 0;
                Int32 fwdFirstCalPtIdx = 0;
                Int32 fwdLastCalPtIdx = 0;
                Int32 calPointCounter = 0;
                // Number of measured points per level, shown in the power text as "n of total": 2
                // for HIGH, 1 for LOW and MEDIUM.
                Int32 calPointTotal = 1;

                string fileSwitchMsg, errorCaption;
                DialogResult result;
                MessageBoxButtons messageboxbuttons;

                Int32 percentComplete = 0;
                Int32 calcProgressBValue = 0;
                Int32 powBit = 0;
                Int32 powFlag = 0;
                Int32 powCounter = 0;
                Boolean prevUnderPwr = false;
                Boolean prevOverPwr = false;
                UInt32 outputPowerLevel;
                Int16 fwdAtten, eventualAtten;
                Int32 tempPwrCounter, index;
                String minorPwrText;

                // Level loop over codes 1, 2 and 3 (HIGH, LOW, MEDIUM). Each level's table slot is
                // outputPowerLevel − 1.
                for (outputPowerLevel = OUTPUT_POWER_HIGH; outputPowerLevel <= OUTPUT_POWER_MEDIUM; outputPowerLevel++)
                {
                    // calPwrPtAdjust is added, in dB, to the power stored for in-range points: 0
                    // for HIGH, −0.02 for LOW, −0.01 for MEDIUM. For example, a LOW target of
                    // −34.0 dBm is stored as −34.02 dBm before the ×100 scaling.
                    if (outputPowerLevel == OUTPUT_POWER_HIGH)
                    {
                        calPwrPtAdjust = 0;
                        calPointCounter = 0;
                        calPointTotal = 2;
                    }
                    else if (outputPowerLevel == OUTPUT_POWER_LOW)
                    {
                        calPointCounter = 0;
                        calPointTotal = 1;
                        calPwrPtAdjust = -0.02;
                    }
                    else if (outputPowerLevel == OUTPUT_POWER_MEDIUM)
                    {
                        calPointCounter = 0;
                        calPointTotal = 1;
                        calPwrPtAdjust = -0.01;
                    }
                    else
                    {
                        calPwrPtAdjust = 0;
                    }

                    // Loads this level's targets, point count and reference index, and resets
                    // INITIAL_DAC_VALUE, which the next two lines copy into both attenuator
                    // trackers.
                    str = calPwrListDiscrete(outputPowerLevel,
                                                             ref VSV_Powers,
                                                             ref VSV_numPwrPoints,
                                                             ref calLevelIndx);
                    fwdAtten = (Int16)INITIAL_DAC_VALUE;
                    eventualAtten = (Int16)INITIAL_DAC_VALUE;

                    // For HIGH, the first fill covers rows 0 up to, but not including, the
                    // reference index.
                    fwdLastCalPtIdx = calLevelIndx;

                    // Switches the instrument's output level, waits 150 ms for it to settle, and
                    // records the level's point count in the table.
                    MobiusUSB.WriteOutputLevel(outputPowerLevel);  
                    Thread.Sleep(150);
                    FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].PwrPoints = (Byte)VSV_numPwrPoints;

                    // Power-point loop. With passThrough set, the counter is forced to
                    // calLevelIndx on each entry. The fill code below then either moves
                    // calLevelIndx on (HIGH) or pushes the counter past the end to stop the loop.
                    for (tempPwrCounter = 0; tempPwrCounter < VSV_numPwrPoints; tempPwrCounter++)
                    {
          
                        calPointCounter++;

                        if (passThrough)
                        {
                            tempPwrCounter = calLevelIndx;
                        }

                        oldpowerTgt = VSV_Powers[tempPwrCounter];

                        // Targets are stored as Int16 in hundredths of a dBm. For example, −4.0
                        // dBm becomes −400.
                        FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].TargetPwr[tempPwrCounter] = (Int16)(VSV_Powers[tempPwrCounter] * 100);
                       
                       

                        // Frequency loop: tune the sensor and the instrument, search for the
                        // attenuator count that hits the target, then log and store the result.
                        for (index = 0; index < VSV_numFreqPoints; index++)
                        {
                            currentFrequency = VSV_Frequencies[index];
                            // Example: 10 MHz is stored as 1,000,000.
                            FPC.FwdFlatPowerCal.Freq[index] = (UInt32)(currentFrequency * TEN_HZ_PER_MHZ); // Hz as 1/10 
                            
                            
                            // Example text: "(HIGH_PWR range) 250 MHz (8 of 100)".
                            minorPwrText =  "(" + str + " range) " + 
                                            currentFrequency.ToString() + 
                                            " MHz (" + 
                                            (index + 1).ToString() + 
                                            " of " + 
                                            VSV_numFreqPoints.ToString() + 
                                            ")";
                            UpdateProgressPanelControlsHandler(PANEL_UPDATES.UPDATE_FREQ, true, 0, minorPwrText, "");

                            // An out-of-range frequency prompts the user. On OK, the sensor is set
                            // to its nearest rated limit while the instrument still gets the
                            // requested frequency; on Cancel, the run ends through the cancel
                            // handler.
                            if (currentFrequency < (psDriver.USBPS_MinFrequency_MHz))// Power Sensor's Lower Frequency Boundary in (MHz)
                            {
                              
                                LogForm.LogStatement(currentFrequency.ToString() + " MHz is below range - setting sensor to " + psDriver.USBPS_MinFrequency_MHz.ToString()+"MHz");
                                
                                fileSwitchMsg = "The power sensor is not rated to go down to\n";
                                fileSwitchMsg = fileSwitchMsg + "the current calibration frequency point which is " + currentFrequency.ToString() + " MHz.\n\n";
                                fileSwitchMsg += "You may continue or cancel the calibration.\n\n";
                                fileSwitchMsg += "Select OK to continue or cancel to end the current calibration.\n";
                                errorCaption = "Alert Power Sensor Low Frequency Limit!";
                                messageboxbuttons = MessageBoxButtons.OKCancel;
                                result = MessageBox.Show(fileSwitchMsg, errorCaption, messageboxbuttons);
                                if (result == System.Windows.Forms.DialogResult.Cancel)
                                {
                                    throw new OperationCanceledException("Cancel called from Power Sensor Low Frequency Limit Check.");
                                }
                                psDriver.USBPS_SetFrequency(psDriver.USBPS_MinFrequency_MHz / MHZ_PER_GHZ);
                                

                                bCancel = false;
                            }
                            else if (currentFrequency > (psDriver.USBPS_MaxFrequency_MHz))// Power Sensor's Upper Frequency Boundary in (MHz)
                            {
                                
                                LogForm.LogStatement(currentFrequency.ToString() + " MHz is above range - setting sensor to " + psDriver.USBPS_MaxFrequency_MHz.ToString() + "MHz");

                                fileSwitchMsg = "The power sensor is not rated to go up to\n";
                                fileSwitchMsg = fileSwitchMsg + "the current calibration frequency point which is " + currentFrequency.ToString() + " MHz.\n\n";
                                fileSwitchMsg += "You may continue or cancel the calibration.\n\n";
                                fileSwitchMsg += "Select OK to continue or cancel to end the current calibration.\n";
                                errorCaption = "Alert Power Sensor High Frequency Limit!";
                                messageboxbuttons = MessageBoxButtons.OKCancel;
                                result = MessageBox.Show(fileSwitchMsg, errorCaption, messageboxbuttons);
                                if (result == System.Windows.Forms.DialogResult.Cancel)
                                {
                                    throw new OperationCanceledException("Cancel called from Power Sensor High Frequency Limit Check.");
                                }
                                psDriver.USBPS_SetFrequency(psDriver.USBPS_MaxFrequency_MHz / MHZ_PER_GHZ);

                               
                                bCancel = false;
                           }
                            else
                            {
                                // Dividing by MHZ_PER_GHZ turns MHz into the GHz the sensor
                                // driver takes. Example: 1500 MHz becomes 1.5.
                                psDriver.USBPS_SetFrequency(currentFrequency / MHZ_PER_GHZ);   // in GHz
                            }

                            // The instrument takes 10 Hz units. Convert.ToUInt32 rounds to the
                            // nearest value, and the added 0.1 pushes fractions from 0.4 upward to
                            // round up. For example, 1500 MHz gives 150000000.1, which is sent as
                            // 150000000.
                            if (MobiusUSB.WriteConfiguration(Convert.ToUInt32(currentFrequency * TEN_HZ_PER_MHZ + 0.1), 0, 0, 0, 0, true, false))
                            {
                                LogForm.LogStatement("Setting Freq to " + currentFrequency.ToString() + "  GHz");
                            }
                            else
                            {
                                LogForm.LogStatement("Failed to set Frequency");
                            }
                            // Each frequency starts from eventualAtten, the count the previous
                            // frequency's search accepted or last stepped from.
                            fwdAtten = eventualAtten;
                            if (!MobiusUSB.WriteOutputAttenuation((UInt32)fwdAtten, (UInt32)fwdAtten, 511))
                            {
                                this.p5_Calibration_appendTextHandler("Failed to set attenuation value");
                            }

                            if (MobiusUSB.SetSingleFrequency())
                            {
                                Thread.Sleep(80);
                                LogForm.LogStatement("Set Single Frequency successful");
                            }
                            else
                            {
                                LogForm.LogStatement("Failed to set Single Frequency");
                            }

                            // Resets the search state so tolerance widening and crossing counts
                            // from the previous frequency do not carry over.
                            currentPower = 0;
                            tempRevPwrDiff = 0;
                            withinRange = false;
                            bUnderPowerTarget = false;
                            bOverPowerTarget = false;
                            bMinimumAttenReach = false;
                            bMaximumAttenReach = false;
                            powCounter = 0;
                            powDeltaAdjVal = 0;
                            powFlag = 0;
                            prevUnderPwr = false;
                            prevOverPwr = false;
                                
                            // Attenuator search. Read the averaged power and accept it if it falls
                            // inside the tolerance window. Otherwise step the attenuator in
                            // proportion to the error and write it. The loop ends when the reading
                            // is in range, when repeated crossings trigger a settle, or when the
                            // attenuator is stuck at a limit.
                            while (!withinRange)
                            {
                                minorPwrText = fwdAtten.ToString();
                                UpdateProgressPanelControlsHandler(PANEL_UPDATES.UPDATE_ATTEN, true, 0, "", minorPwrText);
                      
                                // take the average of 4 points to get the power reading and to normalize and avoid jitters
                                Thread.Sleep(30);
                                
                                // The driver returns text, which Double.Parse reads in the current
                                // culture. A reply that is not a number throws to the general
                                // catch and ends the run.
                                currentPower = Double.Parse(psDriver.USBPS_GetPower());
                                Thread.Sleep(25);
                                
                                currentPower += Double.Parse(psDriver.USBPS_GetPower());
                                Thread.Sleep(25);
                               
                                currentPower += Double.Parse(psDriver.USBPS_GetPower());
                                Thread.Sleep(25);
                               
                                currentPower += Double.Parse(psDriver.USBPS_GetPower());
                                
                                // The average is taken over the dBm values themselves, not over
                                // linear power.
                                currentPower /= 4.0;
                               
                                minorPwrText =  currentPower.ToString("0.00") + 
                                                " dBm (Target: " + 
                                                oldpowerTgt.ToString() + 
                                                " dBm)...(" + 
                                                calPointCounter + 
                                                " of " + 
                                                calPointTotal + ")";
                        
                                UpdateProgressPanelControlsHandler(PANEL_UPDATES.UPDATE_POWER, true, 0, "",minorPwrText);
                                // The window is target ± (0.25 + powDeltaAdjVal) dB, with both
                                // ends excluded. For example, a target of −4.0 with no widening
                                // accepts readings strictly between −4.25 and −3.75.
                                if (currentPower > (oldpowerTgt - 0.25 - powDeltaAdjVal) && currentPower < (oldpowerTgt + 0.25 + powDeltaAdjVal))
                                {
                                    withinRange = true;   // power is within range
                                    bOverPowerTarget = true;
                                    bUnderPowerTarget = true;
                                    // The accepted count becomes the starting point for the next
                                    // frequency.
                                    eventualAtten = fwdAtten;
                                    if (jumpAtten == true)
                                    {
                                        tempRevPwrDiff = currentPower;
                                    }
                                    else
                                    {
                                        tempRevPwrDiff = oldpowerTgt + calPwrPtAdjust;
                                    }
                                }
                                else if (currentPower < oldpowerTgt)
                                {
                                    // bOverPowerTarget marks a reading below the target and
                                    // bUnderPowerTarget one above it. The limit exits further down
                                    // pair them in this sense.
                                    bOverPowerTarget = true;
                                    bUnderPowerTarget = false;
                                }
                                else if (currentPower > oldpowerTgt)
                                {
                                    bUnderPowerTarget = true;
                                    bOverPowerTarget = false;
                                }

                                if (!withinRange)
                                {
                                    // A flip means both side flags changed since the last stored
                                    // state, that is, the reading crossed the target. Flips only
                                    // count toward powCounter while powFlag shows the previous
                                    // step was also a flip. Every step records the new side, and
                                    // any non-flip step resets the counter.
                                    if (prevOverPwr != bOverPowerTarget && prevUnderPwr != bUnderPowerTarget)// the power flipped to the other side of the target
                                    {
                                        powBit = 1;
                                    }
                                    else
                                    {
                                        powBit = 0;
                                    }

                                    // Example sequence: the first crossing only arms powFlag. Each
                                    // further consecutive crossing raises powCounter and widens
                                    // the window by 0.01, then 0.02, 0.08 and 0.18 (totals 0.01,
                                    // 0.03, 0.11 and 0.29 dB). The fifth counted crossing adds
                                    // 0.32 and then triggers the settle below.
                                    if (powBit == 1 && powFlag == 1)
                                    {
                                        powCounter++;
                                        prevUnderPwr = bUnderPowerTarget;
                                        prevOverPwr = bOverPowerTarget;

                                        if (powCounter > 1)
                                        {
                                        
                                            powDeltaAdjVal += ((powCounter - 1) * (powCounter - 1)*0.02);
                                            Thread.Sleep(100);
                                       
                                        }
                                        else
                                        {
                                            powDeltaAdjVal = 0.01;
                                            Thread.Sleep(100);
                                           
                                        }
                                        
                                    }
                                    else
                                    {
                                        powCounter = 0;
                                
                                        powFlag = powBit;
                                        prevUnderPwr = bUnderPowerTarget;
                                        prevOverPwr = bOverPowerTarget;
                                    }

                                    // the power keeps oscillating around the target, settle halfway between the last two attenuations
                                    if (powCounter > 4)
                                    {
                                        // Moves fwdAtten up by half the gap to the previous count,
                                        // whichever way the gap runs, then rounds down to a
                                        // multiple of 5. Examples: previous 250 and current 260
                                        // give 265; previous 260 and current 250 give 255. The
                                        // loop then exits and this count is logged and stored
                                        // without another reading.
                                        fwdAtten += (Int16)(Math.Abs(eventualAtten - fwdAtten) / 2);
                                        fwdAtten -= (Int16)(fwdAtten % 5);
                                        withinRange = true;
                                    }
                                
                                }
                                

                                if (!withinRange)
                                {
                                    // Keeps the count from before this step, which the limit
                                    // checks and the settle step compare against.
                                    eventualAtten = fwdAtten;
                                    // Proportional step of ATTEN_COUNTS_PER_DB counts per dB.
                                    // Example: measured -3.6 dBm, target -4.0, attenuator 250
                                    // gives 0.4 * 10 + 250 = 254.
                                    calPwrAdj = ((currentPower - oldpowerTgt) * ATTEN_COUNTS_PER_DB) + fwdAtten;
                                    // Rounds the step to the nearest count. If the fraction
                                    // dropped by the Int16 cast is more than 0.5, one count is
                                    // added. For example, 252.7 becomes 253 and 252.3 becomes 252.
                                    if (calPwrAdj - (Int16)(((currentPower - oldpowerTgt) * ATTEN_COUNTS_PER_DB) + fwdAtten) > 0.5)
                                    {
                                        fwdAtten = (Int16)(((currentPower - oldpowerTgt) * ATTEN_COUNTS_PER_DB) + ((Double)fwdAtten+1));
                                    }
                                    else
                                    {
                                        fwdAtten = (Int16)(((currentPower - oldpowerTgt) * ATTEN_COUNTS_PER_DB) + fwdAtten);   
                                    }

                                    // Snaps to a multiple of 5: a remainder of 3 or 4 rounds up, 0
                                    // to 2 rounds down. For example, 254 becomes 255 and 252
                                    // becomes 250.
                                    if (Decimal.Remainder(fwdAtten, 5) > 2)
                                    {
                                        fwdAtten -= (Int16)(fwdAtten % 5);
                                        fwdAtten += 5;
                                    }
                                    else
                                   {
                                        fwdAtten -= (Int16)(fwdAtten % 5);
                                    }

                                    // The clamp comes after snapping; both limits are multiples of
                                    // 5, so the result stays on the 5-count grid.
                                    if (fwdAtten >= MAX_ATT)
                                    {
                                        fwdAtten = (Int16)MAX_ATT;
                                    }
                                    else if (fwdAtten <= MIN_ATT)
                                    {
                                        fwdAtten = (Int16)MIN_ATT;
                                    }

                                    // A limit counts as reached only when both this step and the
                                    // previous count sit at it, that is, two steps in a row.
                                    // Hitting maximum attenuation sets bMinimumAttenReach. If the
                                    // user chooses to continue, the stored power becomes the
                                    // actual reading.
                                    if ((fwdAtten >= MAX_ATT) & (eventualAtten >= MAX_ATT))
                                    {

                                        bMinimumAttenReach = true;
                                        fwdAtten = (Int16)MAX_ATT;

                                        if ((eventualAtten) >= MAX_ATT)
                                        {
                                            tempRevPwrDiff = currentPower;

                                            fileSwitchMsg = "An attenuator count greater than "+MAX_ATT.ToString()+" was needed to\n";
                                            fileSwitchMsg += "achieve the current calibration point.\n The target power level is: ";
                                            fileSwitchMsg += oldpowerTgt.ToString() +  " dBm,  at Freq: " + currentFrequency.ToString() + " MHz\n\n";
                                            fileSwitchMsg += "This is an abnormal condition and should be corrected\n\n";
                                            fileSwitchMsg += "This condition may be a general indication of excess power\n";
                                            fileSwitchMsg += "at the indicated calibration point\n\n";

                                            fileSwitchMsg += "You may continue or cancel the calibration.\n\n";
                                            fileSwitchMsg += "Select OK to continue or cancel to end the current calibration.\n";
                                            errorCaption = "Alert Attenuator Out Of Range Error !";
                                            messageboxbuttons = MessageBoxButtons.OKCancel;
                                            result = MessageBox.Show(fileSwitchMsg, errorCaption, messageboxbuttons);
                                            if (result == System.Windows.Forms.DialogResult.Cancel)
                                            {
                                                throw new OperationCanceledException("Cancel called from attenuator count greater than " + MAX_ATT.ToString() + " Check.");
                                            }
                                            bCancel = false;
                                        }

                                        eventualAtten = fwdAtten;
                                    }

                                    // The same check at zero attenuation, which sets
                                    // bMaximumAttenReach and keeps the actual reading as the
                                    // stored power.
                                    if ((fwdAtten <= MIN_ATT) & (eventualAtten <= MIN_ATT))
                                    {
                                        bMaximumAttenReach = true;
                                        fwdAtten = (Int16)MIN_ATT;

                                        if ((eventualAtten) <= MIN_ATT)
                                        {
                                           tempRevPwrDiff = currentPower;
                                            fileSwitchMsg = "An attenuator count less than " + MIN_ATT.ToString() + " was needed to\n";
                                            fileSwitchMsg += "achieve the current calibration point.\n The target power level is: ";
                                            fileSwitchMsg += oldpowerTgt.ToString() + " dBm,  at Freq: " + currentFrequency.ToString() + " MHz\n\n";
                                            fileSwitchMsg += "This is an abnormal condition and should be corrected\n\n";
                                            fileSwitchMsg += "This condition may be a general indication of insufficient power\n";
                                            fileSwitchMsg += "at the indicated calibration point\n\n";
                                            fileSwitchMsg += "You may continue or cancel the calibration.\n\n";
                                            fileSwitchMsg += "Select OK to continue or cancel to end the current calibration.\n";
                                            errorCaption = "Alert Attenuator Out Of Range Error !";
                                            messageboxbuttons = MessageBoxButtons.OKCancel;
                                            result = MessageBox.Show(fileSwitchMsg, errorCaption, messageboxbuttons);
                                            if (result == System.Windows.Forms.DialogResult.Cancel)
                                            {
                                                throw new OperationCanceledException("Cancel called from attenuator count less than "+MIN_ATT.ToString()+" Check.");
                                            }
                                            bCancel = false;
                                        }

                                        eventualAtten = fwdAtten;
                                    }
                                    // Writes the stepped count and reapplies single-frequency mode
                                    // before the next reading. A failure is logged and the search
                                    // carries on.
                                    if (!MobiusUSB.WriteOutputAttenuation((UInt32)fwdAtten, (UInt32)fwdAtten, 511))
                                    {
                                        LogForm.LogStatement("Failed to set attenuation");
                                    }

                                    if (!MobiusUSB.SetSingleFrequency())
                                    {
                                        LogForm.LogStatement("Failed to Update Single Frequency");
                                    }

                                    // Stops searching when the attenuator is stuck at maximum with
                                    // the reading still above the target, or at zero with the
                                    // reading still below it, since no further step could move the
                                    // reading toward the target.
                                    if ((bUnderPowerTarget == true) & (bMinimumAttenReach == true))
                                    {
                                        withinRange = true;
       
                                    }
                                    else if (bOverPowerTarget == true & bMaximumAttenReach == true)
                                    {
                                        withinRange = true;
                          
                                    }
                                }

                            }

                            // CSV row: level name, target, averaged reading, frequency in MHz,
                            // final count, reading ×100 truncated to an integer, and frequency in
                            // 10 Hz units.
                            sw.WriteLine(str + "," + oldpowerTgt.ToString() + "," + currentPower.ToString() + "," + currentFrequency.ToString() + "," + fwdAtten.ToString() + "," + ((Int32)(currentPower * 100)).ToString() + "," + ((Int32)(currentFrequency * TEN_HZ_PER_MHZ)).ToString());

                            // The table is laid out row by row: entry = frequency index +
                            // power-point index * MAX_FLATPWRCAL_FREQ_POINTS. Each power row
                            // therefore holds at most that many frequencies, and
                            // VSV_numFreqPoints must stay within that or rows overlap.
                            FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].Pwr[index + tempPwrCounter * FlatPwrCalData.MAX_FLATPWRCAL_FREQ_POINTS] = (Int16)(tempRevPwrDiff * 100);
                            // Stores the count the search ended on, in the same cell position as
                            // the power.
                            FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].Atten[index + tempPwrCounter * FlatPwrCalData.MAX_FLATPWRCAL_FREQ_POINTS] = (UInt16)fwdAtten;
                        
                            // The integer division happens first. For example, with 100
                            // frequencies, 20000 / 5500 gives 3, so row 17 at frequency index 0
                            // shows 3 × 1701 = 5103 plus the level offset.
                            percentComplete = progressBar1.Maximum / (VSV_numFreqPoints * VSV_TOTAL_PWRPTS) * (VSV_numFreqPoints * tempPwrCounter + index + 1);
                            UpdateProgressPanelControlsHandler(PANEL_UPDATES.UPDATE_PBAR, true, percentComplete + calcProgressBValue, "", "");
                            Thread.Sleep(2);
                            // this is our check that the user can abort the current calibration if in fact a power sensor is unplugged
                            if (bCancel)
                            {
                                fileSwitchMsg = "Are you sure you want to cancel\n the current calibration ?";
                                errorCaption = "Cancel Current Calibration";
                                messageboxbuttons = MessageBoxButtons.YesNo;
                                result = MessageBox.Show(fileSwitchMsg, errorCaption, messageboxbuttons);
                                if (result == System.Windows.Forms.DialogResult.Yes)
                                {
                                    throw new OperationCanceledException("Cancel called from the main calibration process");
                                }
                                bCancel = false;
                            }
                        }// end of third level (for int index --> for freq:FreqPts)

                        // A blank line separates power rows in the CSV.
                        sw.WriteLine("");

                        if (passThrough)
                        {
                            // HIGH fills in two passes. After measuring index 17, it derives rows
                            // 0–16, moves calLevelIndx to 18 and sets the fill window to 19 only.
                            // The power loop then measures index 18 and fills row 19. Because
                            // fwdLastCalPtIdx then equals the point count, the loop is pushed past
                            // its end.
                            if (outputPowerLevel == OUTPUT_POWER_HIGH)
                            {
                                for (Int32 revTempPwrCounter = fwdFirstCalPtIdx; revTempPwrCounter < fwdLastCalPtIdx; revTempPwrCounter++)
                                {
                                    for (Int32 revtempFreqCounter = 0; revtempFreqCounter < VSV_numFreqPoints; revtempFreqCounter++)
                                    {
                                        currentFrequency = VSV_Frequencies[revtempFreqCounter];
                                        FPC.FwdFlatPowerCal.Freq[revtempFreqCounter] = (UInt32)(currentFrequency * TEN_HZ_PER_MHZ); // in Hz 1/10

                                        oldpowerTgt = VSV_Powers[revTempPwrCounter];
                                        FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].TargetPwr[revTempPwrCounter] = (Int16)(VSV_Powers[revTempPwrCounter] * 100);

                                        tempRevPwrDiff = oldpowerTgt;
                 
                                        sw.WriteLine(str + "," + oldpowerTgt.ToString() + "," + currentPower.ToString() + "," + currentFrequency.ToString() + "," + fwdAtten.ToString() + "," + ((Int32)(currentPower * 100)).ToString() + "," + ((Int32)(currentFrequency * TEN_HZ_PER_MHZ)).ToString());

                                        // Reference values come from the measured row calLevelIndx
                                        // at the same frequency: its stored power in hundredths of
                                        // a dBm and its attenuator count.
                                        rev_estiPower = FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].Pwr[revtempFreqCounter + calLevelIndx * FlatPwrCalData.MAX_FLATPWRCAL_FREQ_POINTS];
                                        rev_calAttenuator = FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].Atten[revtempFreqCounter + calLevelIndx * FlatPwrCalData.MAX_FLATPWRCAL_FREQ_POINTS];

                                        //proceed to do a linear interpolation for the rest of the content
                                        if (rev_calAttenuator >= MAX_ATT)
                                        {

                                            // Moves the reference count by ATTEN_COUNTS_PER_DB for
                                            // each dB between this row's target and the reference
                                            // power. Dividing the hundredths difference by 100 /
                                            // ATTEN_COUNTS_PER_DB, that is by 10, gives the same
                                            // scale.
                                            fwdAtten = (Int16)(rev_calAttenuator - (100.0 * oldpowerTgt - rev_estiPower) / (100.0 / ATTEN_COUNTS_PER_DB));

                                            // If the result is still at or above maximum, the row
                                            // keeps the maximum and stores the reference power. At
                                            // zero or below, it stores the reference hundredths
                                            // plus MAX_ATT, divided by 100. Otherwise it stores
                                            // the target and snaps the count to a multiple of 5.
                                            if (fwdAtten >= MAX_ATT)
                                            {
                                                fwdAtten = (Int16)MAX_ATT;
                                                tempRevPwrDiff = rev_estiPower;
                                                tempRevPwrDiff /= 100;
                                            }

                                            else if (fwdAtten <= MIN_ATT)
                                            {
                                                fwdAtten = (Int16)MIN_ATT;
                                                tempRevPwrDiff = rev_estiPower + MAX_ATT;
                                                tempRevPwrDiff /= 100;
                                            }
                                            else
                                            {
                                                tempRevPwrDiff = oldpowerTgt;

                                                if (Decimal.Remainder(fwdAtten, 5) > 2)
                                                {
                                                    fwdAtten -= (Int16)(fwdAtten % 5);
                                                    fwdAtten += 5;
                                                }
                                                else
                                                {
                                                    fwdAtten -= (Int16)(fwdAtten % 5);
                                                }

                                            }

                                        }

                                        else if (rev_calAttenuator <= MIN_ATT)
                                        {
                                            // A reference count of zero keeps zero for the row and
                                            // stores the reference power.
                                            fwdAtten = (Int16)MIN_ATT;
                                            tempRevPwrDiff = rev_estiPower;
                                            tempRevPwrDiff /= 100;
                                        }
                                        else
                                        {
                                            // Example: a reference count of 250 at −400 (−4.00
                                            // dBm) and a row target of −14.0 give 250 − (−14 + 4)
                                            // × 10 = 350. That is above 315, so the row stores
                                            // (−140 + 35) / 10 = −10.5 dBm at count 315. A target
                                            // of −6.0 gives 270, which is in range, and stores
                                            // −6.0 plus calPwrPtAdjust.
                                            fwdAtten = (Int16)(rev_calAttenuator - (oldpowerTgt - rev_estiPower / 100.0) * ATTEN_COUNTS_PER_DB);
                       
                                            if (fwdAtten > MAX_ATT)
                                            {
                                                tempRevPwrDiff = (oldpowerTgt * ATTEN_COUNTS_PER_DB + (fwdAtten - MAX_ATT)) / ATTEN_COUNTS_PER_DB;
                                                fwdAtten = (Int16)MAX_ATT;
                                            }
                                            else if (fwdAtten < MIN_ATT)
                                            {
                                                // Below zero, the shortfall in counts is turned back
                                                // into dB and added to the target. For example, a
                                                // target of −6.0 with a computed count of −20 stores
                                                // −8.0 dBm at count 0.
                                                tempRevPwrDiff = (oldpowerTgt * ATTEN_COUNTS_PER_DB + fwdAtten) / ATTEN_COUNTS_PER_DB;
                                                fwdAtten = (Int16)MIN_ATT;
                                            }
                                            else
                                            {
                                                tempRevPwrDiff = oldpowerTgt + calPwrPtAdjust;
                                            }
                                        }
                
                                        // Written to the row's own cells. For HIGH, these are the
                                        // rows before the reference in the first pass and the row
                                        // after it in the second.
                                        FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].Pwr[revtempFreqCounter + revTempPwrCounter * FlatPwrCalData.MAX_FLATPWRCAL_FREQ_POINTS] = (Int16)(tempRevPwrDiff * 100);
                                        FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].Atten[revtempFreqCounter + revTempPwrCounter * FlatPwrCalData.MAX_FLATPWRCAL_FREQ_POINTS] = (UInt16)fwdAtten;

                                        percentComplete = progressBar1.Maximum / (VSV_numFreqPoints * VSV_TOTAL_PWRPTS) * (VSV_numFreqPoints * revTempPwrCounter + revtempFreqCounter + 1);
                                        UpdateProgressPanelControlsHandler(PANEL_UPDATES.UPDATE_PBAR, true, percentComplete + calcProgressBValue, "", "");
                                        Thread.Sleep(1);

                                    }//close for each 

                                }//close  

                                // If the window already reached the last point, setting the
                                // counter past VSV_numPwrPoints ends the power loop after its
                                // increment. Otherwise the next reference is the following index,
                                // and the window becomes the rows after it.
                                if (fwdLastCalPtIdx == VSV_numPwrPoints)
                                {
                                    tempPwrCounter = VSV_numPwrPoints + 1;//this automatically ends the for loop
                                }
                                else
                                {      
                                    calLevelIndx++;
                                    fwdFirstCalPtIdx = calLevelIndx + 1;
                                    fwdLastCalPtIdx = VSV_numPwrPoints;
                
                                }
                            }
                            else
                            {
                                // fill all the points of the medium and low levels from the measured point
                                Int32 revTempPwrCounter;
                                // LOW and MEDIUM: every row of the level, the measured reference
                                // row included, is rewritten from the reference by the same
                                // extrapolation. Unlike the HIGH fill, the branches here that go
                                // past a limit also add calPwrPtAdjust.
                                for (revTempPwrCounter = 0; revTempPwrCounter < VSV_numPwrPoints; revTempPwrCounter++)
                                {
                                    Int32 revtempFreqCounter;

                                    for (revtempFreqCounter = 0; revtempFreqCounter < VSV_numFreqPoints; revtempFreqCounter++)
                                    {
                                        currentFrequency = VSV_Frequencies[revtempFreqCounter];
                                        FPC.FwdFlatPowerCal.Freq[revtempFreqCounter] = (UInt32)(currentFrequency * TEN_HZ_PER_MHZ); // in Hz 1/10

                                        oldpowerTgt = VSV_Powers[revTempPwrCounter];
                                        FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].TargetPwr[revTempPwrCounter] = (Int16)(VSV_Powers[revTempPwrCounter] * 100);

                                        tempRevPwrDiff = oldpowerTgt;
                 
                                        sw.WriteLine(str + "," + oldpowerTgt.ToString() + "," + currentPower.ToString() + "," + currentFrequency.ToString() + "," + fwdAtten.ToString() + "," + ((Int32)(currentPower * 100)).ToString() + "," + ((Int32)(currentFrequency * TEN_HZ_PER_MHZ)).ToString());

                                        rev_estiPower = FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].Pwr[revtempFreqCounter + calLevelIndx * FlatPwrCalData.MAX_FLATPWRCAL_FREQ_POINTS];
                                        rev_calAttenuator = FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].Atten[revtempFreqCounter + calLevelIndx * FlatPwrCalData.MAX_FLATPWRCAL_FREQ_POINTS];

                                        //proceed to do a linear interpolation for the rest of the content
                                        if (rev_calAttenuator >= MAX_ATT)
                                        {
                                            fwdAtten = (Int16)(rev_calAttenuator - (100.0 * oldpowerTgt - rev_estiPower) / (100.0 / ATTEN_COUNTS_PER_DB));

                                            if (fwdAtten >= MAX_ATT)
                                            {
                                                fwdAtten = (Int16)MAX_ATT;
                                                tempRevPwrDiff = rev_estiPower;
                                                tempRevPwrDiff /= 100;
                                            }

                                            else if (fwdAtten <= MIN_ATT)
                                            {
                                                fwdAtten = (Int16)MIN_ATT;
                                                tempRevPwrDiff = rev_estiPower + MAX_ATT;
                                                tempRevPwrDiff /= 100;
                                            }
                                            else
                                            {
                                                tempRevPwrDiff = oldpowerTgt;

                                                if (Decimal.Remainder(fwdAtten, 5) > 2)
                                                {
                                                    fwdAtten -= (Int16)(fwdAtten % 5);
                                                    fwdAtten += 5;
                                                }
                                                else
                                                {
                                                    fwdAtten -= (Int16)(fwdAtten % 5);
                                                }

                                            }

                                        }

                                        else if (rev_calAttenuator <= MIN_ATT)
                                        {
                                            fwdAtten = (Int16)MIN_ATT;
                                            tempRevPwrDiff = rev_estiPower;
                                            tempRevPwrDiff /= 100;
                                        }
                                        else
                                        {
                                            fwdAtten = (Int16)(rev_calAttenuator - (oldpowerTgt - rev_estiPower / 100) * ATTEN_COUNTS_PER_DB);
                                            if (fwdAtten > MAX_ATT)
                                            {
                                                tempRevPwrDiff = (oldpowerTgt * ATTEN_COUNTS_PER_DB + (fwdAtten - MAX_ATT)) / ATTEN_COUNTS_PER_DB + calPwrPtAdjust;
                                                fwdAtten = (Int16)MAX_ATT;
                                            }
                                            else if (fwdAtten < MIN_ATT)
                                            {
                                                tempRevPwrDiff = (oldpowerTgt * ATTEN_COUNTS_PER_DB + fwdAtten) / ATTEN_COUNTS_PER_DB + calPwrPtAdjust;
                                                fwdAtten = (Int16)MIN_ATT;
                                            }
                                            else
                                            {
                                                tempRevPwrDiff = oldpowerTgt + calPwrPtAdjust;

                                            }
                                        }
                
                                        FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].Pwr[revtempFreqCounter + revTempPwrCounter * FlatPwrCalData.MAX_FLATPWRCAL_FREQ_POINTS] = (Int16)(tempRevPwrDiff * 100);
                                        FPC.FwdFlatPowerCal.PwrCal[outputPowerLevel - 1].Atten[revtempFreqCounter + revTempPwrCounter * FlatPwrCalData.MAX_FLATPWRCAL_FREQ_POINTS] = (UInt16)fwdAtten;

                                        percentComplete = progressBar1.Maximum / (VSV_numFreqPoints * VSV_TOTAL_PWRPTS) * (VSV_numFreqPoints * revTempPwrCounter + revtempFreqCounter + 1);
                                        UpdateProgressPanelControlsHandler(PANEL_UPDATES.UPDATE_PBAR, true, percentComplete + calcProgressBValue, "", "");
                                        Thread.Sleep(1);

                                    }// end for



                                }// end for
                                // These levels have one measured point, so the power loop ends
                                // here.
                                tempPwrCounter = VSV_numPwrPoints + 1;//this automatically ends the for loop

                            }// close the else for 

                        }           

                    }// end of Second level (for int tempPwrCounter --> for FwdPwrLvls:VSV_numPwrPoints)
                    // Adds the level's last progress value to the offset used by the next level.
                    calcProgressBValue += percentComplete;

                }// end of First level (for outputPowerLevel --> HIGH, LOW, MEDIUM)
                
                
                    // Final save, skipped if a cancel request is still pending. It reads the
                    // hardware temperature into the table, stamps the local date and time,
                    // computes the checksum once every other field is set, serializes, marks the
                    // task passed and sets power control back to 1.
                    if (!bCancel)
                    {
                      // Fixed bar values from 17000 to 19950 mark the closing stages.
                      UpdateProgressPanelControlsHandler(PANEL_UPDATES.UPDATE_PBAR, true, 17000, "", "");
                        Thread.Sleep(100);

                        MobiusUSB.GetHardwareTemperature(ref FPC.FwdFlatPowerCal.TemperatureSensor);

                        UpdateProgressPanelControlsHandler(PANEL_UPDATES.UPDATE_PBAR, true, 18000, "", "");
                        Thread.Sleep(100);

                        DateTime myDate = DateTime.Now;
                        FPC.FwdFlatPowerCal.time_stamp.Year = (UInt32)myDate.Year;
                        FPC.FwdFlatPowerCal.time_stamp.Month = (UInt32)myDate.Month;
                        FPC.FwdFlatPowerCal.time_stamp.Date = (UInt32)myDate.Day;
                        FPC.FwdFlatPowerCal.time_stamp.Minute = (UInt32)myDate.Minute;
                        FPC.FwdFlatPowerCal.time_stamp.Hour = (UInt32)myDate.Hour;
                        FPC.FwdFlatPowerCal.time_stamp.Second = (UInt32)myDate.Second;
                        // calculate the checksum
                        FPC.FwdFlatPowerCal.Checksum = FPC.Calc_Checksum();

                        UpdateProgressPanelControlsHandler(PANEL_UPDATES.UPDATE_PBAR, true, 19000, "", "");
                        Thread.Sleep(100);

                        FPC.Serialize();
                        ChangeTaskImageHandler(6, TASK_STATUS.PASSED);                       
                        MobiusUSB.WritePowerControl(1);
                        UpdateProgressPanelControlsHandler(PANEL_UPDATES.UPDATE_PBAR, true, 19950, "", "");
                        Thread.Sleep(100);

                    
                        fileSwitchMsg = "Modular VNA Power Calibration Complete";
                        errorCaption = "Calibration Completed";
                        messageboxbuttons = MessageBoxButtons.OK;
                        result = MessageBox.Show(fileSwitchMsg, errorCaption, messageboxbuttons);
                    
                    }
               // Normal exit: close the log, stop and disconnect the sensor with pauses between,
               // re-enable the wizard buttons and enable Send Cal Data.
               sw.Close();
                Thread.Sleep(300);
                psDriver.USBPS_SendStop();
                Thread.Sleep(300);
                psDriver.USBPS_Disconnect();
                Thread.Sleep(250);
                // enable the NEXT button as a sequence registry for the next cal process
                pb_NextButtonEnabled = true;
                pb_CancelButtonEnabled = true;
                pb_HelpButtonEnabled = true;
                UpdateFormButtonStatus(this);
                
                p5_Cal_CalButtonHandler(true);
            }
            #endregion Try loop end
            #region Catch case if any instance that the exception is canceled
            catch (OperationCanceledException ee)
            {
                // Reached from any prompt the user declines; the exception message names the check
                // that was cancelled. Cleanup matches the normal exit, except that Send Cal Data
                // is disabled.
                MessageBox.Show("Ready to release DUT " + ee.Message);
            
                
                sw.Close();
                Thread.Sleep(500);
                psDriver.USBPS_SendStop();
                Thread.Sleep(500);
                psDriver.USBPS_Disconnect();
                Thread.Sleep(500);
                // enable the NEXT button as a sequence registry for the next cal process
                pb_NextButtonEnabled = true;
                pb_CancelButtonEnabled = true;
                pb_HelpButtonEnabled = true;
                

                UpdateFormButtonStatus(this);
                p5_Cal_CalButtonHandler(false);
            }
            catch (Exception ex)
            {
                // Any other failure closes the log, stops and disconnects the sensor, leaves Send
                // disabled and reports the message.
                sw.Close();
                psDriver.USBPS_SendStop();
                psDriver.USBPS_Disconnect();
                p5_Cal_CalButtonHandler(false);
                MessageBox.Show("Failed to complete the calibration " + ex.Message);
            }
            #endregion Catch
        }

        /// <summary>
        /// Double-clicking the task panel shows the session log window created in Init.
        /// </summary>
        private void pnlTaskList_DoubleClick(object sender, EventArgs e)
        {
            frmSessionLog.Show();
        }

        #region Helper Functions
        /// <summary>
        /// The column order here must match the rows the run writes with sw.WriteLine.
        /// </summary>
        private void WriteFileHeader(ref StreamWriter refsr)
        {
            refsr.WriteLine("Pwr Level, " +
                             "Target Pwr(dbM), " +
                             "Power (dBm)," +
                             "Freq (MHz), " +
                             "Atten., " +
                             "Pwr (x100 dBm)," +
                             "Freq (1/10 Hz) ");
        }
		
        // Sending an update status to UI
		private void p5_Calibration_appendTextHandler( String newText )
		{
            // When called from the worker, it reposts itself to the UI thread with BeginInvoke.
            if (InvokeRequired)
			{
				appendNewTextDelegate d = new appendNewTextDelegate(p5_Calibration_appendTextHandler);
				BeginInvoke( d, new object[] { newText} );
				return;
			}
		}

        #endregion Helper Functions
        #region updateUIbutton
        /// <summary>
        /// Enables or disables Send Cal Data. From the worker, it reposts itself with BeginInvoke
        /// and returns at once, so the change appears after the worker has moved on.
        /// </summary>
        private void p5_Cal_CalButtonHandler(Boolean btnEnabled)
        {

            if (InvokeRequired)
            {
                SetSendCalbtnEnaDelegate d = new SetSendCalbtnEnaDelegate(p5_Cal_CalButtonHandler);
                BeginInvoke(d, new object[] { btnEnabled });
            }
            else
            {
                if (btnEnabled == true)
                {
                    btnSendCalData.Enabled = true;
                }
                else
                {
                    btnSendCalData.Enabled = false;
                }
            }
        }
        #endregion updateUIbutton

        #region TaskImageHandler
        /// <summary>
        /// Sets a task row's status image by index. An index with no matching "taskImg" label is
        /// ignored. From the worker, the call is queued to the UI thread.
        /// </summary>
        private void ChangeTaskImageHandler(Int32 index, TASK_STATUS status)
        {
            if (InvokeRequired)
            {
                UpdateTaskImageDelegate d = new UpdateTaskImageDelegate(this.ChangeTaskImageHandler);
                BeginInvoke(d, new object[] { index, status });
            }
            else
            {
                if (pnlTaskList.Controls.ContainsKey("taskImg" + index.ToString()))
                {
                    Label tempLabel = (Label)pnlTaskList.Controls[pnlTaskList.Controls.IndexOfKey("taskImg" + index.ToString())];
                    switch (status)
                    {
                        case TASK_STATUS.FAILED :
                            {
                                // Image indexes follow imageList1: 0 fail, 1 pass, 2 progress, 3
                                // blank, 4 skipped. BLANK falls to the default case.
                                tempLabel.ImageIndex = 0;
                                break;
                            }
                        case TASK_STATUS.PASSED :
                            {
                                tempLabel.ImageIndex = 1;
                                break;
                            }
                        case TASK_STATUS.SKIPPED:
                            {
                                tempLabel.ImageIndex = 4;
                                break;
                            }
                        case TASK_STATUS.IN_PROGRESS :
                            {
                                tempLabel.ImageIndex = 2;
                                break;
                            }
                        default :
                            {
                                tempLabel.ImageIndex = 3;
                                break;
                            }
                    }
                    tempLabel = null;
                }
            }
        }
        #endregion TaskImageHandler
        #region UpdateProgressPanel
        /// <summary>
        /// Updates the progress controls chosen by updateType; cases ignore the arguments they do
        /// not use. From the worker, calls are queued to the UI thread in order and run after the
        /// caller continues.
        /// </summary>
        private void UpdateProgressPanelControlsHandler(PANEL_UPDATES updateType, Boolean isVisible, Int32 newValue, String newFrequencyText, string newPowerText)
        {
            if (InvokeRequired)
            {
                updateProgressPanelControlsDelegate d = new updateProgressPanelControlsDelegate(this.UpdateProgressPanelControlsHandler);
                BeginInvoke(d, new object[] { updateType, isVisible, newValue, newFrequencyText, newPowerText });
            }
            else
            {
                switch(updateType)
                {
                    case PANEL_UPDATES.UPDATE_VISIBLE :
                        {
                            pnlProgress.Visible = isVisible;
                            break;
                        }
                    case PANEL_UPDATES.UPDATE_PBAR :
                        {
                            // ProgressBar.Value throws ArgumentOutOfRangeException outside 0 to
                            // Maximum, which is 20000 here.
                            progressBar1.Value = newValue;
                            break;
                        }
                    case PANEL_UPDATES.UPDATE_FREQ :
                        {
                            lblFrequencyDisplay.Text = newFrequencyText;
                            break;
                        }
                    case PANEL_UPDATES.UPDATE_POWER :
                        {
                            lblPowerDisplay.Text = newPowerText;
                            break;
                        }
                    case PANEL_UPDATES.UPDATE_PBAR_FREQ :
                        {
                            lblFrequencyDisplay.Text = newFrequencyText;
                            progressBar1.Value = newValue;
                            break;
                        }
                    case PANEL_UPDATES.UPDATE_ATTEN:
                        {
                            lblAttenDisplay.Text = newPowerText;
                            break;
                        }
                    case PANEL_UPDATES.UPDATE_ALL:
                        {
                            pnlProgress.Visible = isVisible;
                            lblFrequencyDisplay.Text = newFrequencyText;
                            lblPowerDisplay.Text = newPowerText;
                            progressBar1.Value = newValue;
                            break;
                        }

                }
            }
        }
        #endregion UpdateProgressPanel
        #region Populate files
        /// <summary>
        /// Adds a prepared label to the task panel on the UI thread.
        /// </summary>
        private void PopulateWithNewLabel(Label newLabel)
        {
            if (InvokeRequired)
            {
                PopulatePanelDelegate d = new PopulatePanelDelegate(this.PopulateWithNewLabel);
                BeginInvoke(d, new object[] { newLabel });

            }
            else
            {
                pnlTaskList.Controls.Add(newLabel);
            }
        }

        /// <summary>
        /// Lays out the task rows under the start button. Each row is a 20×20 status image at x 30
        /// and a 350-pixel text label at x 50, and MAIN_ITEM rows get 20 pixels of extra space
        /// above. Example with button1 40 pixels high: y starts at 65, row 0 (main) sits at 85,
        /// rows 1 and 2 at 105 and 125, and row 3 (main) at 165.
        /// </summary>
        private void populatePanel()
        {
            Font boldFont = new Font("Ariel", 10, FontStyle.Bold, GraphicsUnit.Point);
            Font regularFont = new Font("Ariel", 10, FontStyle.Regular, GraphicsUnit.Point);

            Int32 imgX = 30;
            Int32 imgY = 20;
            Int32 arrListIndex = 0;

            // Moves button1 from its designer location to the top-left of the list.
            button1.Location = new Point(imgX, imgY);

            imgY += button1.Height + 5;

            for (arrListIndex = 0; arrListIndex < listItems.Count; arrListIndex++)
            {
                // Create image
                Label newPicture = new Label();
                // "taskImg" plus the index is the key ChangeTaskImageHandler looks up.
                newPicture.Name = "taskImg" + arrListIndex.ToString();
                newPicture.Size = new Size(20, 20);
                newPicture.ImageList = imageList1;
                newPicture.ImageAlign = ContentAlignment.MiddleCenter;
                // Starts blank; the TASK_STATUS value doubles as the image index.
                newPicture.ImageIndex = (Int32)TASK_STATUS.BLANK;

                if (listFonts[arrListIndex] == CAL_FONTS.MAIN_ITEM)
                {
                    newPicture.Location = new Point(imgX, imgY + 20);
                }
                else
                {
                    newPicture.Location = new Point(imgX, imgY);
                }
                PopulateWithNewLabel(newPicture);
                newPicture = null;

                // create new label for text.
                if (listFonts[arrListIndex] == CAL_FONTS.MAIN_ITEM)
                {
                    Label newStatusLabel = new Label();
                    newStatusLabel.Text = listItems[arrListIndex];
                    newStatusLabel.Size = new Size(350, 20);
                    newStatusLabel.Font = boldFont;
                    // The extra 20 pixels put the bold text level with its image, which was placed
                    // 20 pixels lower.
                    imgY += 20;
                    newStatusLabel.Location = new Point(imgX + 20, imgY);

                    PopulateWithNewLabel(newStatusLabel);
                    newStatusLabel = null;
                }
                else
                {
                    Label newStatusLabelRegular = new Label();
                    newStatusLabelRegular.Text = listItems[arrListIndex];
                    newStatusLabelRegular.Size = new Size(350, 20);
                    newStatusLabelRegular.Font = regularFont;
                    newStatusLabelRegular.Location = new Point(imgX + 20, imgY);

                    PopulateWithNewLabel(newStatusLabelRegular);
                    newStatusLabelRegular = null;
                }
                // Pauses 25 ms per row on the calling thread.
                System.Threading.Thread.Sleep(25);
                imgY += 20;
            }
            boldFont = null;
            regularFont = null;
        }
        #endregion Populate files

        // read the power values of a saved .csv file into the given byte array
        private void RetreiveDataFromFile(ref Byte[] currentArray)
        {
            // Reads a CSV the user picks. It skips the header line, parses the third column of
            // each row as Int16 and stores it little-endian in two bytes, so row n fills bytes
            // 2(n−1) and 2(n−1)+1. For example, −400 becomes 0x70, 0xFE.
            Int32 lineCount = 0;
            String line = "";
            UInt16 unsignedValue;
            Int16 value;
            Int32 arrayIndex = 0;
            StreamReader sr = null;
            OpenFileDialog openDialog = new OpenFileDialog();
            // A parse failure, a short row or a write past the end of the array stops reading,
            // keeping the bytes filled so far; the error is not reported.
            try
            {
                openDialog.InitialDirectory = Application.StartupPath;
                openDialog.Filter = "CSV files (*.csv)|*.csv";
                if (openDialog.ShowDialog() == DialogResult.OK)
                {
                    sr = new StreamReader(openDialog.FileName);
                    using (sr)
                    {
                        while (!sr.EndOfStream)
                        {
                            line = sr.ReadLine();
                            if (lineCount > 0)
                            {
                                String[] fields = line.Split(new char[] { ',' });
                                value = Int16.Parse(fields[2]);
                                // −1 is stored as two zero bytes rather than 0xFF, 0xFF.
                                if (value == -1)
                                {
                                    currentArray[arrayIndex] = 0;
                                    currentArray[arrayIndex + 1] = 0;
                                }
                                else
                                {
                                    unsignedValue = (UInt16)value;
                                    currentArray[arrayIndex] = (Byte)(unsignedValue & 0xFF);
                                    currentArray[arrayIndex + 1] = (Byte)((unsignedValue >> 8) & 0xFF);
                                }
                                arrayIndex += 2;
                            }
                            lineCount++;
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                openDialog = null;
            }
        }

        /// <summary>
        /// Loads saved calibration data and sends its flat power bytes to the instrument. It
        /// downloads firmware and returns quietly if that fails, then connects, waits up to 15 s
        /// while the instrument is busy, reads the versions, sends the data, reports the result and
        /// waits for the bulk transfer to finish.
        /// </summary>
        private void btnSendCalData_Click(object sender, EventArgs e)
        {

            VesuviusSerializedCalData CalFile = new VesuviusSerializedCalData();

            CalFile = CalFile.DeSerialize();

            if (CalFile != null && CalFile.NumFlatPowerCalBytes > 0)
            {
                // fpcDataFwd now refers to the deserialized array, not the 1398-byte buffer.
                fpcDataFwd = CalFile.serializableData;
                int myTransferSize = 0;

                //check for firmware version and download if necessary
                this.FirmwareLoaded = false;
                if (!this.FirmwareLoaded)
                {
                    if (!MobiusUSB.DownloadUSBFirmware())    
                    {
                        return;
                    }
                    this.FirmwareLoaded = true;
                }
                Thread.Sleep(350);
                
                MobiusUSB.ConnectToMobius();

                Thread.Sleep(350);

                Int32 myBuildRev = 0;
                Int32 myDesignRev = 0;
                Int32 counter;

                for (counter = 0; MobiusUSB.Busy() && (counter < 15); counter++)
                {
                    Thread.Sleep(1000);
                }

                MobiusUSB.GetVersionNumbers(ref myBuildRev, ref myDesignRev);
                Thread.Sleep(350);

                // The transfer size comes from the page's FPC.clsSerialize, not from CalFile.
                myTransferSize = (int)(FPC.clsSerialize.NumFlatPowerCalBytes);

                Thread.Sleep(250);

                Boolean forward = MobiusUSB.SendFlatPowerCal(ref fpcDataFwd, ref myTransferSize);
                // reverse is fixed at true, so only the forward send decides success.
                Boolean reverse = true;
                if (forward & reverse)
                {
                    MessageBox.Show(" Flat Power Cal Data Sent Successfully\n\n Select the finish button to exit the application");
                    this.calDataSendSucess = true;
                }
                else
                {
                    this.calDataSendSucess = false;
                    MessageBox.Show("failed");
                }

                // Polls without pausing until the instrument reports no bulk transfer in progress;
                // the click handler holds the UI thread meanwhile.
                while (MobiusUSB.BulkTransferInProgress())
                {
                    ;
                }

                return;
            }
            else
            {
                MessageBox.Show("No valid Flat Power Cal Data");
            }                                     
        }

        private void label2_Click(object sender, EventArgs e)
        {

        }

        private void label1_Click(object sender, EventArgs e)
        {

        }
        #endregion Methods

        #region Designer
        /// <summary>
        /// Controls built by InitializeComponent. pnlTaskList holds the task rows and both buttons,
        /// and pnlProgress holds the live frequency, power and attenuator readouts and the bar.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel pnlTaskList;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label lblPowerString;
        private System.Windows.Forms.Label lblFrequencyString;
        private System.Windows.Forms.Label lblPowerDisplay;
        private System.Windows.Forms.Label lblFrequencyDisplay;
        private System.Windows.Forms.Panel pnlProgress;
        private System.Windows.Forms.Button btnSendCalData;
        private System.Windows.Forms.Label lblAttenDisplay;
        private System.Windows.Forms.Label lblAttenString;

        /// <summary>
        /// imageList1 is created with the components container, so disposing the container disposes
        /// it too.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// pnlProgress starts hidden until the run's UPDATE_ALL shows it, and Send Cal Data starts
        /// disabled. imageList1 loads five status images in the order the TASK_STATUS values index.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(p5_Cal_List));
            this.pnlTaskList = new System.Windows.Forms.Panel();
            this.btnSendCalData = new System.Windows.Forms.Button();
            this.pnlProgress = new System.Windows.Forms.Panel();
            this.lblAttenDisplay = new System.Windows.Forms.Label();
            this.lblAttenString = new System.Windows.Forms.Label();
            this.lblFrequencyString = new System.Windows.Forms.Label();
            this.lblPowerDisplay = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lblFrequencyDisplay = new System.Windows.Forms.Label();
            this.lblPowerString = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.pnlTaskList.SuspendLayout();
            this.pnlProgress.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlTaskList
            // 
            this.pnlTaskList.BackColor = System.Drawing.Color.Transparent;
            this.pnlTaskList.Controls.Add(this.btnSendCalData);
            this.pnlTaskList.Controls.Add(this.pnlProgress);
            this.pnlTaskList.Controls.Add(this.button1);
            this.pnlTaskList.Location = new System.Drawing.Point(0, 0);
            this.pnlTaskList.Name = "pnlTaskList";
            this.pnlTaskList.Size = new System.Drawing.Size(626, 439);
            this.pnlTaskList.TabIndex = 0;
            this.pnlTaskList.DoubleClick += new System.EventHandler(this.pnlTaskList_DoubleClick);
            // 
            // btnSendCalData
            // 
            this.btnSendCalData.Enabled = false;
            this.btnSendCalData.Location = new System.Drawing.Point(439, 383);
            this.btnSendCalData.Name = "btnSendCalData";
            this.btnSendCalData.Size = new System.Drawing.Size(85, 40);
            this.btnSendCalData.TabIndex = 6;
            this.btnSendCalData.Text = "Send Cal Data";
            this.btnSendCalData.UseVisualStyleBackColor = true;
            this.btnSendCalData.Click += new System.EventHandler(this.btnSendCalData_Click);
            // 
            // pnlProgress
            // 
            this.pnlProgress.Controls.Add(this.lblAttenDisplay);
            this.pnlProgress.Controls.Add(this.lblAttenString);
            this.pnlProgress.Controls.Add(this.lblFrequencyString);
            this.pnlProgress.Controls.Add(this.lblPowerDisplay);
            this.pnlProgress.Controls.Add(this.progressBar1);
            this.pnlProgress.Controls.Add(this.lblFrequencyDisplay);
            this.pnlProgress.Controls.Add(this.lblPowerString);
            this.pnlProgress.Location = new System.Drawing.Point(6, 223);
            this.pnlProgress.Name = "pnlProgress";
            this.pnlProgress.Size = new System.Drawing.Size(430, 96);
            this.pnlProgress.TabIndex = 5;
            this.pnlProgress.Visible = false;
            // 
            // lblAttenDisplay
            // 
            this.lblAttenDisplay.AutoSize = true;
            this.lblAttenDisplay.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAttenDisplay.Location = new System.Drawing.Point(100, 47);
            this.lblAttenDisplay.Name = "lblAttenDisplay";
            this.lblAttenDisplay.Size = new System.Drawing.Size(14, 15);
            this.lblAttenDisplay.TabIndex = 6;
            this.lblAttenDisplay.Text = "0";
            this.lblAttenDisplay.Click += new System.EventHandler(this.label1_Click);
            // 
            // lblAttenString
            // 
            this.lblAttenString.AutoSize = true;
            this.lblAttenString.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAttenString.Location = new System.Drawing.Point(13, 47);
            this.lblAttenString.Name = "lblAttenString";
            this.lblAttenString.Size = new System.Drawing.Size(86, 15);
            this.lblAttenString.TabIndex = 5;
            this.lblAttenString.Text = "Current Atten:";
            this.lblAttenString.Click += new System.EventHandler(this.label2_Click);
            // 
            // lblFrequencyString
            // 
            this.lblFrequencyString.AutoSize = true;
            this.lblFrequencyString.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFrequencyString.Location = new System.Drawing.Point(13, 10);
            this.lblFrequencyString.Name = "lblFrequencyString";
            this.lblFrequencyString.Size = new System.Drawing.Size(81, 15);
            this.lblFrequencyString.TabIndex = 2;
            this.lblFrequencyString.Text = "Current Freq:";
            // 
            // lblPowerDisplay
            // 
            this.lblPowerDisplay.AutoSize = true;
            this.lblPowerDisplay.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPowerDisplay.Location = new System.Drawing.Point(100, 29);
            this.lblPowerDisplay.Name = "lblPowerDisplay";
            this.lblPowerDisplay.Size = new System.Drawing.Size(43, 15);
            this.lblPowerDisplay.TabIndex = 4;
            this.lblPowerDisplay.Text = "0 dBm";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(16, 69);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(337, 17);
            this.progressBar1.TabIndex = 0;
            // 
            // lblFrequencyDisplay
            // 
            this.lblFrequencyDisplay.AutoSize = true;
            this.lblFrequencyDisplay.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFrequencyDisplay.Location = new System.Drawing.Point(100, 10);
            this.lblFrequencyDisplay.Name = "lblFrequencyDisplay";
            this.lblFrequencyDisplay.Size = new System.Drawing.Size(108, 15);
            this.lblFrequencyDisplay.TabIndex = 3;
            this.lblFrequencyDisplay.Text = "2 MHz (1 out of 61)";
            // 
            // lblPowerString
            // 
            this.lblPowerString.AutoSize = true;
            this.lblPowerString.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPowerString.Location = new System.Drawing.Point(13, 29);
            this.lblPowerString.Name = "lblPowerString";
            this.lblPowerString.Size = new System.Drawing.Size(79, 15);
            this.lblPowerString.TabIndex = 1;
            this.lblPowerString.Text = "Current Pwr:";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(348, 177);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(85, 40);
            this.button1.TabIndex = 1;
            this.button1.Text = "Start Power Cal";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Fuchsia;
            this.imageList1.Images.SetKeyName(0, "fail.gif");
            this.imageList1.Images.SetKeyName(1, "pass.gif");
            this.imageList1.Images.SetKeyName(2, "progress.gif");
            this.imageList1.Images.SetKeyName(3, "blank.gif");
            this.imageList1.Images.SetKeyName(4, "skipped3.gif");
            // 
            // p5_Cal_List
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.pnlTaskList);
            this.Name = "p5_Cal_List";
            this.Size = new System.Drawing.Size(641, 460);
            this.pnlTaskList.ResumeLayout(false);
            this.pnlProgress.ResumeLayout(false);
            this.pnlProgress.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion Designer
    }
}
