using System;
using System.Runtime.InteropServices;

namespace Sys
{
    /// <summary>
    /// Managed mirror of the native USB3102 driver interface; every constant, import and struct
    /// here must match the native header exactly, since P/Invoke passes values and layouts through
    /// unchecked.
    /// </summary>
    public class USB3102
    {
        /* Expendability */
        /// <summary>
        /// Bounds the AI channel index and matches the sixteen CHParam fields in USB3102_AI_PARAM.
        /// </summary>
        public const Int32 USB3102_AI_MAX_CHANNELS = 16;
        public const Int32 USB3102_AO_MAX_CHANNELS = 2;
        /// <summary>
        /// Port 0 carries 8 lines and port 1 carries 4, so line indexes valid on port 0 can be out
        /// of range on port 1.
        /// </summary>
        public const Int32 USB3102_DIO_MAX_PORTS = 2;
        public const Int32 USB3102_DIO_PORT0_MAX_LINES = 8;
        public const Int32 USB3102_DIO_PORT1_MAX_LINES = 4;

        /* AI_SAMPLE_RANGE */
        /// <summary>
        /// Codes are positional indexes passed as nSampleRange, not voltages; 0 is the widest span,
        /// plus or minus 10 V.
        /// </summary>
        public const Int32 USB3102_AI_SAMPRANGE_N10_P10V = 0;
        public const Int32 USB3102_AI_SAMPRANGE_N5_P5V = 1;
        public const Int32 USB3102_AI_SAMPRANGE_N2_P2V = 2;
        public const Int32 USB3102_AI_SAMPRANGE_N1_P1V = 3;

        /* AI_REF_GROUND */
        public const Int32 USB3102_AI_REFGND_RSE = 0;
        /// <summary>
        /// Values go into nRefGround of each channel's USB3102_AI_CH_PARAM.
        /// </summary>
        public const Int32 USB3102_AI_REFGND_NRSE = 1;
        public const Int32 USB3102_AI_REFGND_DIFF = 2;

        /* AI_SAMPLE_SIGNAL */
        public const Int32 USB3102_AI_SAMPSIGNAL_AI = 0;
        /// <summary>
        /// Values other than USB3102_AI_SAMPSIGNAL_AI route an internal reference or an AO output
        /// to the converter instead of the input pins.
        /// </summary>
        public const Int32 USB3102_AI_SAMPSIGNAL_0V = 1;
        public const Int32 USB3102_AI_SAMPSIGNAL_4D096V = 2;
        public const Int32 USB3102_AI_SAMPSIGNAL_N4D096V = 3;
        public const Int32 USB3102_AI_SAMPSIGNAL_AO0 = 4;
        public const Int32 USB3102_AI_SAMPSIGNAL_NAO0 = 5;
        public const Int32 USB3102_AI_SAMPSIGNAL_AO1 = 6;
        public const Int32 USB3102_AI_SAMPSIGNAL_NAO1 = 7;

        /* AI_SAMPLE_MODE */
        public const Int32 USB3102_AI_SAMPMODE_ONE_DEMAND = 0;
        /// <summary>
        /// Value 1 is not defined for AI, while the AO sample modes do define 1 as one
        /// hardware-timed sample.
        /// </summary>
        public const Int32 USB3102_AI_SAMPMODE_FINITE = 2;
        public const Int32 USB3102_AI_SAMPMODE_CONTINUOUS = 3;

        /* AI_SAMPLE_CLOCK_SOURCE */
        public const Int32 USB3102_AI_CLKSRC_LOCAL = 0;
        /// <summary>
        /// With CLKIN the fSampleRate setting does not pace sampling; an external clock does.
        /// </summary>
        public const Int32 USB3102_AI_CLKSRC_CLKIN = 1;

        /* AI_TRIGGER_DIRECTION */
        public const Int32 USB3102_AI_TRIGDIR_FALLING = 0;
        public const Int32 USB3102_AI_TRIGDIR_RISING = 1;
        /// <summary>
        /// Also used for nATriggerDir of the AI parameters.
        /// </summary>
        public const Int32 USB3102_AI_TRIGDIR_CHANGE = 2;

        /* AI_VOLTS_POLARITY */
        public const Int32 USB3102_AI_POLAR_BIPOLAR = 0;
        /// <summary>
        /// Reported back in the nPolarity field of the range info structs.
        /// </summary>
        public const Int32 USB3102_AI_POLAR_UNIPOLAR = 1;

        /* AO_SAMPLE_RANGE */
        public const Int32 USB3102_AO_SAMPRANGE_N10_P10V = 0;

        /* AO_SAMPLE_MODE */
        public const Int32 USB3102_AO_SAMPMODE_ONE_DEMAND = 0;
        /// <summary>
        /// AO, unlike AI, defines mode 1, so the AI and AO mode constants cannot be swapped.
        /// </summary>
        public const Int32 USB3102_AO_SAMPMODE_ONE_HWTIMED = 1;
        public const Int32 USB3102_AO_SAMPMODE_FINITE = 2;
        public const Int32 USB3102_AO_SAMPMODE_CONTINUOUS = 3;

        /* AO_SAMPLE_CLOCK_SOURCE */
        public const Int32 USB3102_AO_CLKSRC_LOCAL = 0;
        public const Int32 USB3102_AO_CLKSRC_CLKIN = 1;

        /* AO_TRIGGER_DIRECTION */
        public const Int32 USB3102_AO_TRIGDIR_FALLING = 0;
        public const Int32 USB3102_AO_TRIGDIR_RISING = 1;
        public const Int32 USB3102_AO_TRIGDIR_CHANGE = 2;

        /* AO_VOLTS_POLARITY */
        public const Int32 USB3102_AO_POLAR_BIPOLAR = 0;
        public const Int32 USB3102_AO_POLAR_UNIPOLAR = 1;

        /* USB3102_CTR_DIO_PULSE_DIRECTION */
        public const Int32 USB3102_CTR_PULSEDIR_FALLING = 0;
        public const Int32 USB3102_CTR_PULSEDIR_RISING = 1;
        public const Int32 USB3102_CTR_PULSEDIR_CHANGE = 2;


        /// <summary>
        /// These driver-specific codes have the high bit set, which places them in the
        /// customer-defined Windows error space, so the type is uint rather than Int32 to hold them
        /// without overflow.
        /// </summary>
        public const uint ERROR_NO_READABLE_SEGMENTS = 0xE000E001;
        public const uint ERROR_SAMPLE_TASK_FAIL = 0xE000E002;
        public const uint ERROR_RATE_OVER_RANGE = 0xE000E003;

        /* Functions */
        [DllImport("USB3102.DLL")]
        public static extern IntPtr USB3102_DEV_Create(UInt32 nDeviceIdx, bool bUsePhysIdx);
        [DllImport("USB3102.DLL")]
        public static extern UInt32 USB3102_DEV_GetCount();
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_GetCurrentIdx(IntPtr hDevice, ref UInt32 pLgcIdx, ref UInt32 pPhysIdx);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_GetSpeed(IntPtr hDevice, ref UInt32 pSpeed);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_Release(IntPtr hDevice);

        /* AI Functions */
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_InitTask(IntPtr hDevice, ref USB3102_AI_PARAM pAIParam, IntPtr pSampEvent);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_StartTask(IntPtr hDevice);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_SendSoftTrig(IntPtr hDevice);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_GetStatus(IntPtr hDevice, ref USB3102_AI_STATUS pAIStatus);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_WaitUntilTaskDone(IntPtr hDevice, double fTimeout);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_ReadAnalog( IntPtr hDevice, double[] fAnlgArray, UInt32 nReadSampsPerChan, ref UInt32 pSampsPerChanRead, ref UInt32 pAvailSampsPerChan, double fTimeout);

        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_ReadBinary( IntPtr hDevice, Int16[] nBinArray, UInt32 nReadSampsPerChan, ref UInt32 pSampsPerChanRead, ref UInt32 pAvailSampsPerChan, double fTimeout);
       
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_StopTask(IntPtr hDevice);
        /// <summary>
        /// Release only after stopping; a new USB3102_AI_InitTask is needed before the next start.
        /// </summary>
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_ReleaseTask(IntPtr hDevice);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_GetMainInfo(IntPtr hDevice, ref USB3102_AI_MAIN_INFO pMainInfo);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_GetVoltRangeInfo(IntPtr hDevice, UInt32 nChannel, UInt32 nSampleRange, ref USB3102_AI_VOLT_RANGE_INFO pRangeInfo);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_GetRateInfo(IntPtr hDevice, ref USB3102_AI_SAMP_RATE_INFO pRateInfo);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_ScaleBinToVolt(ref USB3102_AI_VOLT_RANGE_INFO pRangeInfo, IntPtr pGainInfo, double[] fVoltArray, ref Int16 nBinArray, UInt32 nScaleSamps, ref UInt32 pSampsScaled);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_ScaleVoltToBin(ref USB3102_AI_VOLT_RANGE_INFO pRangeInfo, IntPtr pGainInfo, Int16[] nBinArray, double[] fVoltArray, UInt32 nScaleSamps, ref UInt32 pSampsScaled);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_VerifyParam(IntPtr hDevice, ref USB3102_AI_PARAM pAIParam);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_LoadParam(IntPtr hDevice, ref USB3102_AI_PARAM pAIParam);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_SaveParam(IntPtr hDevice, ref USB3102_AI_PARAM pAIParam);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_ResetParam(IntPtr hDevice, ref USB3102_AI_PARAM pAIParam);

        /* AO Functions */
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_InitTask(IntPtr hDevice, ref USB3102_AO_PARAM pAOParam, IntPtr pSampEvent);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_StartTask(IntPtr hDevice);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_SendSoftTrig(IntPtr hDevice);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_GetStatus(IntPtr hDevice, ref USB3102_AO_STATUS pAOStatus);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_WaitUntilTaskDone(IntPtr hDevice, double fTimeout);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_WriteAnalog(IntPtr hDevice, double[] fAnlgArray, UInt32 nWriteSampsPerChan, ref UInt32 pSampsPerChanWritten, ref UInt32 pAvailSampsPerChan, double fTimeout);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_WriteBinary(IntPtr hDevice, Int16[] nBinArray, UInt32 nWriteSampsPerChan, ref UInt32 pSampsPerChanWritten, ref UInt32 pAvailSampsPerChan, double fTimeout);
       
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_ReadbackAnalog(IntPtr hDevice, double[] fAnlgArray);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_ReadbackBinary(IntPtr hDevice, Int16[] nBinArray);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_StopTask(IntPtr hDevice);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_ReleaseTask(IntPtr hDevice);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_GetMainInfo(IntPtr hDevice, ref USB3102_AO_MAIN_INFO pMainInfo);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_GetVoltRangeInfo(IntPtr hDevice, UInt32 nChannel, UInt32 nSampleRange, ref USB3102_AO_VOLT_RANGE_INFO pRangeInfo);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_GetRateInfo(IntPtr hDevice, ref USB3102_AO_SAMP_RATE_INFO pRateInfo);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_ScaleBinToVolt(ref USB3102_AO_VOLT_RANGE_INFO pRangeInfo, double[] fVoltArray, Int16[] nBinArray, UInt32 nScaleSamps, ref UInt32 pSampsScaled);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_ScaleVoltToBin(ref USB3102_AO_VOLT_RANGE_INFO pRangeInfo, Int16[] nBinArray, double[] fVoltArray, UInt32 nScaleSamps, ref UInt32 pSampsScaled);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_VerifyParam(IntPtr hDevice, ref USB3102_AO_PARAM pAOParam);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_LoadParam(IntPtr hDevice, ref USB3102_AO_PARAM pAOParam);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_SaveParam(IntPtr hDevice, ref USB3102_AO_PARAM pAOParam);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_ResetParam(IntPtr hDevice, ref USB3102_AO_PARAM pAOParam);

        /* CTR Functions */
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_CTR_InitTask(IntPtr hDevice, UInt32 nChannel, ref USB3102_CTR_PARAM pCTRParam);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_CTR_StartTask(IntPtr hDevice, UInt32 nChannel);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_CTR_ReadCounter(IntPtr hDevice, UInt32 nChannel, ref UInt32 pCountVal);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_CTR_StopTask(IntPtr hDevice, UInt32 nChannel);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_CTR_ReleaseTask(IntPtr hDevice, UInt32 nChannel);

        /* DIO Functions */
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DIO_InitTask(IntPtr hDevice, UInt32 nPort, ref USB3102_DIO_PARAM pDIOParam);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DIO_GetParam(IntPtr hDevice, UInt32 nPort, ref USB3102_DIO_PARAM pDIOParam);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DIO_ReadPort(IntPtr hDevice, UInt32 nPort, ref UInt32 pPortData);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DIO_WritePort(IntPtr hDevice, UInt32 nPort, UInt32 nPortData);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DIO_ReadLines(IntPtr hDevice, UInt32 nPort, UInt32[] bLineDataArray);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DIO_WriteLines(IntPtr hDevice, UInt32 nPort, UInt32[] bLineDataArray);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DIO_ReadLine(IntPtr hDevice, UInt32 nPort, UInt32 nLine, ref UInt32 pLineData);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DIO_WriteLine(IntPtr hDevice, UInt32 nPort, UInt32 nLine, UInt32 nLineData);
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DIO_ReleaseTask(IntPtr hDevice, UInt32 nPort);


        /* The USB3102_AI_CH_PARAM structure contains the AI parameters for each channel. */
        [StructLayout(LayoutKind.Sequential)]
        public struct USB3102_AI_CH_PARAM
        {
            /// <summary>
            /// This layout is repeated sixteen times inside USB3102_AI_PARAM, so adding or removing
            /// a field shifts every later member.
            /// </summary>
            public UInt32 nChannel; //Channel index, range from 0 to USB3102_AI_MAX_CHANNELS-1.
            public UInt32 nSampleRange; //Channel sampling range, define in AI_SAMPLE_RANGE.
            public UInt32 nRefGround; // Channel sampling reference ground, define in AI_REF_GROUND
            /// <summary>
            /// Reserved fields keep the struct at the native size and should stay zero.
            /// </summary>
            public UInt32 nReserved0;
            public UInt32 nReserved1;
            public UInt32 nReserved2;
        };

        /* The USB3102_AI_MAIN_INFO structure gives major functionality of the AI subsystem. */
        [StructLayout(LayoutKind.Sequential)]
        public struct USB3102_AI_MAIN_INFO
        {
            public UInt32 nChannelCount;
            public UInt32 nSampRangeCount;
            public UInt32 nSampGainCount;
            public UInt32 nCouplingCount;
            public UInt32 nImpedanceCount;
            public UInt32 nDepthOfMemory;
            public UInt32 nSampResolution;
            public UInt32 nSampCodeCount;
            public UInt32 nTrigLvlResolution;
            public UInt32 nTrigLvlCodeCount;
            public UInt32 nReserved0;
            public UInt32 nReserved1;
            public UInt32 nReserved2;
            public UInt32 nReserved3;
        };

        /* The USB3102_AI_PARAM structure contains all parameters for AI sub-system. */
        [StructLayout(LayoutKind.Sequential)]
        public struct USB3102_AI_PARAM
        {
            /// <summary>
            /// Only the first nSampChanCount CHParam entries are sampled; with a count of 4,
            /// CHParam0 to CHParam3 are used.
            /// </summary>
            public UInt32 nSampChanCount; //Number of channels to sample, range from 1 to USB3102_AI_MAX_CHANNELS.
            /// <summary>
            /// The sixteen fields take the place of a C array so that Sequential layout inlines
            /// them; a managed array field here would marshal differently and break the layout.
            /// </summary>
            public USB3102_AI_CH_PARAM CHParam0;	/* Ch0 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam1;	/* Ch1 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam2;	/* Ch2 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam3;	/* Ch3 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam4;	/* Ch4 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam5;	/* Ch5 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam6;	/* Ch6 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam7;	/* Ch7 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam8;	/* Ch8 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam9;	/* Ch9 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam10;	/* Ch10 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam11;	/* Ch11 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam12;	/* Ch12 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam13;	/* Ch13 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam14;	/* Ch14 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public USB3102_AI_CH_PARAM CHParam15;	/* Ch15 sampling parameters. See @USB3102_AI_CH_PARAM. */
            public UInt32 nSampleSignal;	 /* AI sampling signal, define in AI_SAMPLE_SIGNAL. */
            public UInt32 nReserved0;
            public UInt32 nReserved1;
            public UInt32 nSampleMode;	 /* AI sampling mode, define in AI_SAMPLE_MODE. */
            /// <summary>
            /// When finite mode is not used, this field is ignored.
            /// </summary>
            public UInt32 nSampsPerChan;	 /* Sample count per channel. It is only valid in finite mode. */
            /// <summary>
            /// The Double fields here are aligned to 8 bytes by the marshaller, which must agree
            /// with the native packing for the later fields to sit at the right offsets.
            /// </summary>
            public Double fSampleRate;	 /* AI sampling rate, in kHz(kilo-Hertz). */
            public UInt32 nClockSource;	 /* Sampling clock source, define in AI_SAMPLE_CLOCK_SOURCE. */
            /// <summary>
            /// The BOOL fields in these structs are UInt32, 0 or 1, rather than bool, to keep the
            /// native 4-byte width.
            /// </summary>
            public UInt32 bClockOutput;	 /* Sample clock output enable, TRUE: Enable, FALSE: Disable. */
            public UInt32 nReserved2;
            public UInt32 nReserved3;
            public UInt32 bDTriggerEn;	 /* Digital trigger enable, TRUE: Enable, FALSE: Disable.*/
            public UInt32 nDTriggerDir;	 /* Digital trigger direction, define in AI_TRIGGER_DIRECTION.*/
            public UInt32 bATriggerEn;	 /* Analog trigger enable, TRUE: Enable, FALSE: Disable.*/
            public UInt32 nATriggerDir;	 /* Analog trigger direction, define in AI_TRIGGER_DIRECTION.*/
            /// <summary>
            /// The value must be lower than nSampChanCount.
            /// </summary>
            public UInt32 nATrigChannel;	 /* Analog trigger channel, the range is from 0 to n, n = number of AI channels -1; */
            /// <summary>
            /// This field is a 4-byte float, unlike the Double rate fields.
            /// </summary>
            public float fTriggerLevel;	 /* Analog trigger level. */
            public UInt32 nTriggerSens;	 /* Analog trigger sensitivity. */
            public UInt32 nDelaySamps;	 /* Trigger delay. */
            public UInt32 nReserved4;
            public UInt32 nReserved5;
            public UInt32 nReserved6;
            public UInt32 nReserved7;
            public UInt32 nReserved8;
            public UInt32 nReserved9;
        };

        /* The USB3102_AI_SAMP_RATE_INFO structure reports the max and min data rate. */
        [StructLayout(LayoutKind.Sequential)]
        public struct USB3102_AI_SAMP_RATE_INFO
        {
            public Double fMaxRate;           /* Max supported AI sampling rate (in kilo-Hertz) value.  */
            public Double fMinRate;           /* Min supported AI sampling rate (in kilo-Hertz) value.  */
            public Double fTimerBase;	      /* AI sampling timer timebase (in kilo-Hertz).  */
            /// <summary>
            /// nDivideMode and nRateType are passed through as the driver reports them.
            /// </summary>
            public UInt32 nDivideMode;  /* AI sampling rate generation mode. */
            public UInt32 nRateType;    /* AI sampling rate type. */
            public UInt32 nReserved0;
            public UInt32 nReserved1;
        };

        /* The USB3102_AI_STATUS structure reports status of the aquiring subsystem. */
        [StructLayout(LayoutKind.Sequential)]
        public struct USB3102_AI_STATUS
        {
            public UInt32 bTaskDone;
            public UInt32 bTriggered;
            public UInt32 nTaskState;
            /// <summary>
            /// nAvailSampsPerChan is the number a read can take right away without blocking.
            /// </summary>
            public UInt32 nAvailSampsPerChan;
            public UInt32 nMaxAvailSampsPerChan;
            public UInt32 nBufSampsPerChan;
            /// <summary>
            /// Signed 64-bit here, while USB3102_AO_STATUS declares the same field unsigned.
            /// </summary>
            public Int64 nSampsPerChanAcquired;
            /// <summary>
            /// A nonzero overflow count means samples were lost before they were read.
            /// </summary>
            public UInt32 nHardOverflowCnt;		/* Hardware overflow happened count, hardware buffer overrun. */
            public UInt32 nSoftOverflowCnt;		/* Software overflow happened count, clean buffer fail. */
            public UInt32 nInitTaskCnt;
            public UInt32 nReleaseTaskCnt;
            public UInt32 nStartTaskCnt;
            public UInt32 nStopTaskCnt;
            public UInt32 nTransRate;
            public UInt32 nReserved0;
            public UInt32 nReserved1;
            public UInt32 nReserved2;
            public UInt32 nReserved3;
            public UInt32 nReserved4;
        };

        [StructLayout(LayoutKind.Sequential)]
        public struct USB3102_AI_VOLT_RANGE_INFO
        {
            /// <summary>
            /// Filled by USB3102_AI_GetVoltRangeInfo and passed unchanged to the scale calls, so
            /// every field must survive marshalling.
            /// </summary>
            public UInt32 nSampleRange;
            public UInt32 nReserved0;
            public Double fMaxVolt;
            public Double fMinVolt;
            public Double fAmplitude;
            public Double fHalfOfAmp;
            /// <summary>
            /// fCodeWidth is the volts per code; for example a 20 V span with 65536 codes gives
            /// about 0.000305 V per code.
            /// </summary>
            public Double fCodeWidth;
            public Double fOffsetVolt;
            public Double fOffsetCode;
            /// <summary>
            /// Sixteen single bytes stand in for a fixed 16-char description buffer, keeping the
            /// struct blittable; reading the text means joining the bytes up to the first zero.
            /// </summary>
            public SByte strDesc0;
            public SByte strDesc1;
            public SByte strDesc2;
            public SByte strDesc3;
            public SByte strDesc4;
            public SByte strDesc5;
            public SByte strDesc6;
            public SByte strDesc7;
            public SByte strDesc8;
            public SByte strDesc9;
            public SByte strDesc10;
            public SByte strDesc11;
            public SByte strDesc12;
            public SByte strDesc13;
            public SByte strDesc14;
            public SByte strDesc15;
            /// <summary>
            /// Values follow AI_VOLTS_POLARITY.
            /// </summary>
            public UInt32 nPolarity;
            public UInt32 nCodeCount;
            /// <summary>
            /// nMaxCode and nMinCode are signed because bipolar ranges use negative codes.
            /// </summary>
            public Int32 nMaxCode;
            public Int32 nMinCode;
            public UInt32 nReserved1;
            public UInt32 nReserved2;
            public UInt32 nReserved3;
            public UInt32 nReserved4;
        };


        /* The USB3102_AO_CH_PARAM structure contains the AO parameters for each channel. */
        [StructLayout(LayoutKind.Sequential)]
        public struct USB3102_AO_CH_PARAM
        {
            /// <summary>
            /// Unlike the AI struct, which picks channels by count, AO turns each channel on or off
            /// here.
            /// </summary>
            public UInt32 bChannelEn; //Channel enable, allow 0: Disable or 1: Enable.
            public UInt32 nSampleRange; //Channel output range, define in AO_SAMPLE_RANGE.
            public UInt32 nReserved0;
            public UInt32 nReserved1;
            public UInt32 nReserved2;
            public UInt32 nReserved3;
        };

        /* The USB3102_AO_MAIN_INFO structure gives major functionality of the AO subsystem. */
        [StructLayout(LayoutKind.Sequential)]
        public struct USB3102_AO_MAIN_INFO
        {
            public UInt32 nChannelCount;
            public UInt32 nSampRangeCount;
            public UInt32 nSampGainCount;
            public UInt32 nCouplingCount;
            public UInt32 nImpedanceCount;
            public UInt32 nDepthOfMemory;
            public UInt32 nSampResolution;
            public UInt32 nSampCodeCount;
            public UInt32 nTrigLvlResolution;
            public UInt32 nTrigLvlCodeCount;
            public UInt32 nReserved0;
            public UInt32 nReserved1;
            public UInt32 nReserved2;
            public UInt32 nReserved3;
        };

        /* The USB3102_AO_PARAM structure contains all parameters for AO sub-system. */
        [StructLayout(LayoutKind.Sequential)]
        public struct USB3102_AO_PARAM
        {
            /// <summary>
            /// Exactly two entries, matching USB3102_AO_MAX_CHANNELS.
            /// </summary>
            public USB3102_AO_CH_PARAM CHParam0;
            public USB3102_AO_CH_PARAM CHParam1;
            /// <summary>
            /// Values come from AO_SAMPLE_MODE; nSampsPerChan is read in finite mode.
            /// </summary>
            public UInt32 nSampleMode;
            public UInt32 nSampsPerChan;
            public Double fSampleRate;       /* AO sampling rate, in kHz(kilo-Hertz). */
            public UInt32 nClockSource;      /* AO sampling clock source, define in AO_SAMPLE_CLOCK_SOURCE.  */
            public UInt32 bClockOutput;      /* AO sample clock output enable,allow 0:Disable or 1:Enable. */
            /// <summary>
            /// With regeneration on, the written buffer repeats rather than needing constant new
            /// writes.
            /// </summary>
            public UInt32 bRegenModeEn;      /* AO regeneration mode enable,allow 0: Disable or 1:Enable. */
            public UInt32 nReserved0;
            public UInt32 bDTriggerEn;       /* AO digital trigger enable,allow 0:Disable or 1:Enable. */
            public UInt32 nDTriggerDir;      /* AO digital trigger direction, define in AO_TRIGGER_DIRECTION. */
            public UInt32 nTriggerSens;      /* Digital trigger sensitivity. */
            public UInt32 nDelaySamps;
            public UInt32 nReserved1;
            public UInt32 nReserved2;
            public UInt32 nReserved3;
            public UInt32 nReserved4;
            public UInt32 nReserved5;
            public UInt32 nReserved6;
        };


        /* The USB3102_AO_SAMP_RATE_INFO structure reports the max and min data rate. */
        [StructLayout(LayoutKind.Sequential)]
        public struct USB3102_AO_SAMP_RATE_INFO
        {
            public Double fMaxRate;         /* Max supported AO sampling rate (in kilo-Hertz) value.  */
            public Double fMinRate;         /* Min supported AO sampling rate (in kilo-Hertz) value.  */
            public Double fTimerBase;	   /* AO sampling timer timebase (in kilo-Hertz).  */
            public UInt32 nDivideMode;  /* AO sampling rate generation mode. */
            public UInt32 nRateType;    /* AO sampling rate type. */
            public UInt32 nReserved1;
            public UInt32 nReserved2;
        };

        /* The USB3102_AO_STATUS structure reports status of the generating subsystem. */
        [StructLayout(LayoutKind.Sequential)]
        public struct USB3102_AO_STATUS
        {
            public UInt32 bTaskDone;			/* 1: Task done, 0:Task not done. */
            public UInt32 bTriggered;			/* 1: Triggered, 0:No trigger event. */
            public UInt32 nTaskState;
            public UInt32 nAvailSampsPerChan;
            public UInt32 nMaxAvailSampsPerChan;
            public UInt32 nBufSampsPerChan;		/* Buf size per channel. */
            /// <summary>
            /// Counts samples generated even though the name says acquired.
            /// </summary>
            public UInt64 nSampsPerChanAcquired;
            /// <summary>
            /// Underflow means the output ran out of data before the next write came.
            /// </summary>
            public UInt32 nHardUnderflowCnt;		/* Hardware underflow happened count. */
            public UInt32 nSoftUnderflowCnt;		/* Software underflow happened count. */
            public UInt32 nInitTaskCnt;
            public UInt32 nReleaseTaskCnt;
            public UInt32 nStartTaskCnt;
            public UInt32 nStopTaskCnt;
            public UInt32 nTransRate;
            public UInt32 nReserved0;
            public UInt32 nReserved1;
            public UInt32 nReserved2;
            public UInt32 nReserved3;
            public UInt32 nReserved4;
        };

        /// <summary>
        /// Same layout as USB3102_AI_VOLT_RANGE_INFO, kept as a separate type because the AO calls
        /// require it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
		public struct USB3102_AO_VOLT_RANGE_INFO 
		{
            public UInt32 nSampleRange;
			public UInt32 nReserved0;
	 public Double fMaxVolt;
	 public Double fMinVolt;
			public Double fAmplitude;
			public Double fHalfOfAmp;
			public Double fCodeWidth;
			public Double fOffsetVolt;
			public Double fOffsetCode;
			public SByte strDesc0;
			public SByte strDesc1;
			public SByte strDesc2;
			public SByte strDesc3;
			public SByte strDesc4;
			public SByte strDesc5;
			public SByte strDesc6;
			public SByte strDesc7;
			public SByte strDesc8;
			public SByte strDesc9;
			public SByte strDesc10;
			public SByte strDesc11;
			public SByte strDesc12;
			public SByte strDesc13;
			public SByte strDesc14;
			public SByte strDesc15;
            public UInt32 nPolarity;
            public UInt32 nCodeCount;
			public Int32 nMaxCode;
			public Int32 nMinCode;
            public UInt32 nReserved1;
            public UInt32 nReserved2;
            public UInt32 nReserved3;
            public UInt32 nReserved4;
        };

/* The USB3102_CTR_PARAM structure contains all parameters for Counter sub-system. */
[StructLayout(LayoutKind.Sequential)]
		public struct USB3102_CTR_PARAM
		{
            /// <summary>
            /// Values come from USB3102_CTR_DIO_PULSE_DIRECTION.
            /// </summary>
            public UInt32 nPulseDir;	 /* Counter pulse direction, define in USB3102_CTR_DIO_PULSE_DIRECTION. */
            public UInt32 bInitReset;	 /* Counter initial reset, TRUE: Enable, FALSE: Disable. */
            public UInt32 bFullReset;	 /* Counter full reset, TRUE: Enable, FALSE: Disable. */
            public UInt32 nReserved0;
            public UInt32 nReserved1;
            public UInt32 nReserved2;
        };

        /// <summary>
        /// One output-enable byte per line, 1 for output and 0 for input; port 1 uses only the
        /// first four.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
		public struct USB3102_DIO_PARAM
		{
			/// <summary>
			/// Eight single bytes are followed by UInt32 fields, so the layout relies on the eight
			/// bytes ending on a 4-byte boundary with no padding.
			/// </summary>
			public Byte bOutputEn0;
			public Byte bOutputEn1;
			public Byte bOutputEn2;
			public Byte bOutputEn3;
			public Byte bOutputEn4;
			public Byte bOutputEn5;
			public Byte bOutputEn6;
			public Byte bOutputEn7;
            public UInt32 nReserved0;
            public UInt32 nReserved1;
            public UInt32 nReserved2;
        };

    }
}
