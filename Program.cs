/*
 * Reads four analog input channels continuously and prints one voltage per channel for each block
 * it reads. Main first opens the device and fills the shared AIParam. It then verifies those
 * settings and copies each channel's range data into RangeInfo. After that it starts a task tied
 * to a Win32 event and sends a software trigger. Each event signal leads to a raw read, and each
 * channel's part of the read is scaled to volts. On a failed call, Failed prints the call's name
 * and Main jumps to a label that releases resources in the reverse order of setup.
 */
using System;
using System.Runtime.InteropServices;

namespace Sys
{
    class Program
    {
        /// <summary>
        /// WaitForSingleObject returns 0 when the event is signalled, so any other value, such as a
        /// timeout, is not treated as new data.
        /// </summary>
        public const Int32 WAIT_OBJECT_0 = 0;

        public static USB3102.USB3102_AI_PARAM AIParam;
        /// <summary>
        /// Indexed by channel number; only the entries for the sampled channels are filled, and
        /// they are used later to scale that channel's codes.
        /// </summary>
        public static USB3102.USB3102_AI_VOLT_RANGE_INFO[] RangeInfo = new USB3102.USB3102_AI_VOLT_RANGE_INFO[USB3102.USB3102_AI_MAX_CHANNELS];

        [DllImport("msvcrt.dll")]
        public static extern int _getch();
        [DllImport("msvcrt.dll")]
        public static extern int _kbhit();
        [DllImport("Kernel32.dll")]
        public static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
        [DllImport("Kernel32.dll")]
        public static extern IntPtr CreateEvent(string lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        /// <summary>
        /// Samples the first channels of the first device continuously and prints each channel's
        /// voltage for every block read, until a key is pressed.
        /// </summary>
        static void Main(string[] args)
        {
            const UInt32 nChannelCount = 4;
            const UInt32 nReadSampsPerChan = 1000;
            UInt32 nSampsPerChanRead = 0, nAvailSampsPerChan = 0, nSampsScaled = 0;

            IntPtr hDevice = USB3102.USB3102_DEV_Create(0, false);
            // A handle of -1 is taken to mean no device; the device is then never released.
            if (hDevice == (IntPtr)(-1))
            {
                Console.WriteLine("USB3102_DEV_Create: no device was found.");
                return;
            }

            AIParam.nSampChanCount = nChannelCount;
            AIParam.CHParam0 = ChannelParam(0);
            AIParam.CHParam1 = ChannelParam(1);
            AIParam.CHParam2 = ChannelParam(2);
            AIParam.CHParam3 = ChannelParam(3);
            AIParam.nSampleSignal = USB3102.USB3102_AI_SAMPSIGNAL_AI;
            AIParam.nSampleMode = USB3102.USB3102_AI_SAMPMODE_CONTINUOUS;
            AIParam.fSampleRate = 10.0; // kHz
            AIParam.nClockSource = USB3102.USB3102_AI_CLKSRC_LOCAL;
            AIParam.bDTriggerEn = 0;
            AIParam.bATriggerEn = 0;
            // Jumps to ExitDevice because no task exists yet, so only the device handle needs
            // releasing.
            if (Failed(USB3102.USB3102_AI_VerifyParam(hDevice, ref AIParam), "USB3102_AI_VerifyParam")) goto ExitDevice;

            for (UInt32 nChannel = 0; nChannel < nChannelCount; nChannel++)
            {
                if (Failed(USB3102.USB3102_AI_GetVoltRangeInfo(hDevice, nChannel, USB3102.USB3102_AI_SAMPRANGE_N10_P10V, ref RangeInfo[nChannel]), "USB3102_AI_GetVoltRangeInfo")) goto ExitDevice;
            }

            // bManualReset is false, so the event resets itself after each successful wait and
            // each signal starts at most one read.
            IntPtr hEvent = CreateEvent(null, false, false, null);
            if (Failed(USB3102.USB3102_AI_InitTask(hDevice, ref AIParam, hEvent), "USB3102_AI_InitTask")) goto ExitDevice;
            // From here on a task exists, so failures must go through ExitTask, which stops and
            // releases it before the device.
            if (Failed(USB3102.USB3102_AI_StartTask(hDevice), "USB3102_AI_StartTask")) goto ExitTask;
            if (Failed(USB3102.USB3102_AI_SendSoftTrig(hDevice), "USB3102_AI_SendSoftTrig")) goto ExitTask;

            // For example, 1000 samples times 4 channels gives 4000 codes, while fVoltArray holds
            // just one channel's block because channels are scaled one at a time.
            Int16[] nBinArray = new Int16[nReadSampsPerChan * nChannelCount];
            double[] fVoltArray = new double[nReadSampsPerChan];
            Console.WriteLine("Sampling; press any key to stop.");
            while (_kbhit() == 0)
            {
                // A one-second timeout sends control back to the keyboard check, so a key stops
                // the loop even when no data arrives.
                if (WaitForSingleObject(hEvent, 1000) != WAIT_OBJECT_0) continue;
                if (Failed(USB3102.USB3102_AI_ReadBinary(hDevice, nBinArray, nReadSampsPerChan, ref nSampsPerChanRead, ref nAvailSampsPerChan, 5.0), "USB3102_AI_ReadBinary")) goto ExitTask;

                string strLine = "";
                // If 1000 samples per channel were read, channel 2's block starts at
                // nBinArray[2000]; passing that element by ref gives the driver its address.
                for (UInt32 nChannel = 0; nChannel < nChannelCount; nChannel++)
                {
                    // Each channel's samples stand in one block of nSampsPerChanRead values.
                    if (Failed(USB3102.USB3102_AI_ScaleBinToVolt(ref RangeInfo[nChannel], IntPtr.Zero, fVoltArray, ref nBinArray[nChannel * nSampsPerChanRead], nSampsPerChanRead, ref nSampsScaled), "USB3102_AI_ScaleBinToVolt")) goto ExitTask;
                    // Only the first volt value of each block is shown; the next channel
                    // overwrites the rest.
                    strLine += String.Format("AI{0}={1:F4} V  ", nChannel, fVoltArray[0]);
                }
                Console.WriteLine(strLine.TrimEnd());
            }
            // Removes the key that ended the loop from the console input.
            _getch();

        // Normal exit falls through to here as well; the task is stopped before it is released.
        ExitTask:
            USB3102.USB3102_AI_StopTask(hDevice);
            USB3102.USB3102_AI_ReleaseTask(hDevice);
        ExitDevice:
            USB3102.USB3102_DEV_Release(hDevice);
        }

        static USB3102.USB3102_AI_CH_PARAM ChannelParam(UInt32 nChannel)
        {
            USB3102.USB3102_AI_CH_PARAM CHParam = new USB3102.USB3102_AI_CH_PARAM();
            CHParam.nChannel = nChannel;
            // Range code 0 matches the range passed to USB3102_AI_GetVoltRangeInfo, so scaling
            // uses the same span as sampling.
            CHParam.nSampleRange = USB3102.USB3102_AI_SAMPRANGE_N10_P10V;
            CHParam.nRefGround = USB3102.USB3102_AI_REFGND_RSE;
            return CHParam;
        }

        /// <summary>
        /// Names the driver call that returned FALSE, so the routine can end cleanly.
        /// </summary>
        static bool Failed(bool bRet, string strCall)
        {
            if (!bRet) Console.WriteLine(strCall + " failed.");
            return !bRet;
        }
    }
}
