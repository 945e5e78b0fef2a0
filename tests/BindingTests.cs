/*
 * Exercises the device bindings in the USB3102 and USB3102RSV classes through xUnit facts. Most
 * facts open the device with a create call, configure a task through a parameter struct and run
 * it, then check the results and the release calls. The device fact shows that a physical index
 * and a user PID set before a release are still there when the device is created again. The other
 * facts read and scale analog samples, feed an analog output into an analog input, count edges on
 * digital lines, and cover disk files, timing and the last error text. A create call returns -1
 * when it refuses.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace Sys.Tests
{
    /// <summary>Device handling through the bindings, on the stand-in's one default device.</summary>
    public class DeviceTests
    {
        [Fact]
        public void OpensByPhysicalIndexAfterSettingItKeepsTheUserPIDAndRefusesAMissingDevice()
        {
            // nLgcIdx starts at 9, so the later tuple check proves that GetCurrentIdx really wrote
            // logical index 0.
            UInt32 nLgcIdx = 9, nPhysIdx = 0, nUserPID = 0, nFoundCnt = 0;
            // With false the first argument is a logical index; with true it is a physical index,
            // as the re-create further down shows.
            IntPtr hDevice = USB3102.USB3102_DEV_Create(0, false);
            Assert.True(USB3102RSV.USB3102_DEV_SetPhysIdx(hDevice, 7));
            Assert.True(USB3102RSV.USB3102_DEV_SetUserPID(hDevice, 0x1234));
            // The physical index 7 and PID 0x1234 are set before this release and must survive it,
            // because the find and the re-create below rely on them.
            Assert.True(USB3102.USB3102_DEV_Release(hDevice));
            bool[] bLgcIdxList = new bool[8], bPhysIdxList = new bool[8], bUsedList = new bool[8];
            // Find sets one flag per index in arrays of 8 entries and counts the devices it finds
            // in nFoundCnt.
            Assert.True(USB3102RSV.USB3102_DEV_Find(bLgcIdxList, bPhysIdxList, bUsedList, 8, ref nFoundCnt));
            Assert.Equal(1u, nFoundCnt);
            // Each flag array is turned into the list of indices that are set: logical 0 and
            // physical 7 for the single device.
            Assert.Equal(new[] { 0 }, Enumerable.Range(0, 8).Where(i => bLgcIdxList[i]));
            Assert.Equal(new[] { 7 }, Enumerable.Range(0, 8).Where(i => bPhysIdxList[i]));

            // Opening by physical index 7 works only because SetPhysIdx stored 7 above.
            hDevice = USB3102.USB3102_DEV_Create(7, true);
            Assert.True(USB3102.USB3102_DEV_GetCurrentIdx(hDevice, ref nLgcIdx, ref nPhysIdx));
            Assert.Equal((0u, 7u), (nLgcIdx, nPhysIdx));
            Assert.True(USB3102RSV.USB3102_DEV_GetUserPID(hDevice, ref nUserPID));
            Assert.Equal(0x1234u, nUserPID);
            // Putting physical index 0 back means that opening by physical 7 is refused below.
            Assert.True(USB3102RSV.USB3102_DEV_SetPhysIdx(hDevice, 0));
            Assert.True(USB3102.USB3102_DEV_Release(hDevice));

            Assert.Equal((IntPtr)(-1), USB3102.USB3102_DEV_Create(7, true));
            // Only logical index 0 exists, so logical index 1 is refused.
            Assert.Equal((IntPtr)(-1), USB3102.USB3102_DEV_Create(1, false));
        }
    }

    /// <summary>Analog input through the bindings.</summary>
    public class AnalogInputTests
    {
        [Fact]
        public void FiniteTaskOnTheReferenceIsReadScaledBackAndForthAndDone()
        {
            UInt32 nRead = 0, nAvail = 0, nScaled = 0;
            IntPtr hDevice = USB3102.USB3102_DEV_Create(0, false);
            USB3102.USB3102_AI_PARAM AIParam = new USB3102.USB3102_AI_PARAM();
            // ResetParam fills in defaults first, so only the fields set below differ from them.
            Assert.True(USB3102.USB3102_AI_ResetParam(hDevice, ref AIParam));
            AIParam.nSampChanCount = 2;
            AIParam.CHParam1.nSampleRange = USB3102.USB3102_AI_SAMPRANGE_N5_P5V;
            // Sampling the 4.096 V reference gives every reading a known value for the checks
            // below.
            AIParam.nSampleSignal = USB3102.USB3102_AI_SAMPSIGNAL_4D096V;
            AIParam.nSampleMode = USB3102.USB3102_AI_SAMPMODE_FINITE;
            // 100 samples per channel at 100 Hz take one second, which matches the 1.0 s timeouts.
            AIParam.nSampsPerChan = 100;
            AIParam.fSampleRate = 100.0;
            Assert.True(USB3102.USB3102_AI_InitTask(hDevice, ref AIParam, IntPtr.Zero));
            Assert.True(USB3102.USB3102_AI_StartTask(hDevice));

            // 100 values hold 50 samples per channel for the two channels; the channel 1 block
            // starts at index 50.
            double[] fVoltArray = new double[100];
            Int16[] nBinArray = new Int16[100];
            Assert.True(USB3102.USB3102_AI_ReadAnalog(hDevice, fVoltArray, 50, ref nRead, ref nAvail, 1.0));
            // The volt read takes the first 50 samples of each channel and this binary read takes
            // the other 50, so all 100 have been consumed.
            Assert.True(USB3102.USB3102_AI_ReadBinary(hDevice, nBinArray, 50, ref nRead, ref nAvail, 1.0));
            Assert.True(USB3102.USB3102_AI_WaitUntilTaskDone(hDevice, 1.0));
            USB3102.USB3102_AI_STATUS status = new USB3102.USB3102_AI_STATUS();
            Assert.True(USB3102.USB3102_AI_GetStatus(hDevice, ref status));
            // After both reads, 100 samples per channel have been acquired and none are left
            // available.
            Assert.Equal((1u, 100L, 0u), (status.bTaskDone, status.nSampsPerChanAcquired, status.nAvailSampsPerChan));
            // The tolerance of 20/65536 V is about 0.3 mV on each side.
            Assert.All(fVoltArray, fVolt => Assert.InRange(fVolt, 4.096 - 20.0 / 65536, 4.096 + 20.0 / 65536));

            // The second channel's block, on +/-5 V, scales to its volts and back to the same codes.
            USB3102.USB3102_AI_VOLT_RANGE_INFO range = new USB3102.USB3102_AI_VOLT_RANGE_INFO();
            // The range info for channel 1 on ±5 V supplies fCodeWidth, which is the tolerance
            // used for the scaled values.
            Assert.True(USB3102.USB3102_AI_GetVoltRangeInfo(hDevice, 1, USB3102.USB3102_AI_SAMPRANGE_N5_P5V, ref range));
            double[] fScaled = new double[50];
            Int16[] nBack = new Int16[50];
            // Passing ref nBinArray[50] hands over the address of element 50, so the 50 codes from
            // there on are scaled; nScaled receives the count.
            Assert.True(USB3102.USB3102_AI_ScaleBinToVolt(ref range, IntPtr.Zero, fScaled, ref nBinArray[50], 50, ref nScaled));
            Assert.All(fScaled, fVolt => Assert.InRange(fVolt, 4.096 - range.fCodeWidth, 4.096 + range.fCodeWidth));
            Assert.True(USB3102.USB3102_AI_ScaleVoltToBin(ref range, IntPtr.Zero, nBack, fScaled, 50, ref nScaled));
            // Scaling back has to give exactly the original codes of the channel 1 block.
            Assert.Equal(nBinArray.Skip(50), nBack);
            Assert.True(USB3102.USB3102_AI_StopTask(hDevice));
            Assert.True(USB3102.USB3102_AI_ReleaseTask(hDevice));

            // The rate limits are read after the task is released, while the device handle is
            // still open.
            USB3102.USB3102_AI_SAMP_RATE_INFO rate = new USB3102.USB3102_AI_SAMP_RATE_INFO();
            Assert.True(USB3102.USB3102_AI_GetRateInfo(hDevice, ref rate));
            AIParam.fSampleRate = rate.fMaxRate * 2;
            // Asking for twice the maximum rate must make VerifyParam fail.
            Assert.False(USB3102.USB3102_AI_VerifyParam(hDevice, ref AIParam));
            USB3102.USB3102_DEV_Release(hDevice);
        }
    }

    /// <summary>Analog output, read back and seen by analog input.</summary>
    public class AnalogOutputTests
    {
        [Fact]
        public void OnDemandOutputIsReadBackAndSeenByAnalogInputOnTheAO0Signal()
        {
            UInt32 nWritten = 0, nAvail = 0, nRead = 0;
            IntPtr hDevice = USB3102.USB3102_DEV_Create(0, false);
            USB3102.USB3102_AO_PARAM AOParam = new USB3102.USB3102_AO_PARAM();
            Assert.True(USB3102.USB3102_AO_ResetParam(hDevice, ref AOParam));
            // Both output channels are enabled, so one sample per channel is two values.
            AOParam.CHParam0.bChannelEn = 1;
            AOParam.CHParam1.bChannelEn = 1;
            // In one-demand mode the write takes effect without a StartTask call.
            AOParam.nSampleMode = USB3102.USB3102_AO_SAMPMODE_ONE_DEMAND;
            Assert.True(USB3102.USB3102_AO_InitTask(hDevice, ref AOParam, IntPtr.Zero));
            // Count 1 means one sample per channel: 2.5 V goes to channel 0 and -1.25 V to channel
            // 1.
            Assert.True(USB3102.USB3102_AO_WriteAnalog(hDevice, new double[] { 2.5, -1.25 }, 1, ref nWritten, ref nAvail, 1.0));

            double[] fReadback = new double[2];
            // Readback returns one value per enabled channel, in channel order.
            Assert.True(USB3102.USB3102_AO_ReadbackAnalog(hDevice, fReadback));
            Assert.InRange(fReadback[0], 2.5 - 20.0 / 65536, 2.5 + 20.0 / 65536);
            Assert.InRange(fReadback[1], -1.25 - 20.0 / 65536, -1.25 + 20.0 / 65536);

            USB3102.USB3102_AI_PARAM AIParam = new USB3102.USB3102_AI_PARAM();
            Assert.True(USB3102.USB3102_AI_ResetParam(hDevice, ref AIParam));
            // The input samples the AO0 signal, so it should read what output channel 0 is
            // driving.
            AIParam.nSampleSignal = USB3102.USB3102_AI_SAMPSIGNAL_AO0;
            AIParam.nSampleMode = USB3102.USB3102_AI_SAMPMODE_ONE_DEMAND;
            double[] fVoltArray = new double[1];
            Assert.True(USB3102.USB3102_AI_InitTask(hDevice, ref AIParam, IntPtr.Zero));
            Assert.True(USB3102.USB3102_AI_ReadAnalog(hDevice, fVoltArray, 1, ref nRead, ref nAvail, 1.0));
            // The input value must agree with the channel 0 readback to three decimal places.
            Assert.Equal(fReadback[0], fVoltArray[0], 3);
            // The input task is released before the output task it is reading.
            Assert.True(USB3102.USB3102_AI_ReleaseTask(hDevice));
            Assert.True(USB3102.USB3102_AO_ReleaseTask(hDevice));
            USB3102.USB3102_DEV_Release(hDevice);
        }
    }

    /// <summary>Counters and digital I/O on port 0 and port 1.</summary>
    public class CounterAndDigitalTests
    {
        /// <summary>
        /// All eight lines of a port are set as outputs.
        /// </summary>
        static USB3102.USB3102_DIO_PARAM AllOutputs()
        {
            return new USB3102.USB3102_DIO_PARAM { bOutputEn0 = 1, bOutputEn1 = 1, bOutputEn2 = 1, bOutputEn3 = 1,
                                                   bOutputEn4 = 1, bOutputEn5 = 1, bOutputEn6 = 1, bOutputEn7 = 1 };
        }

        [Fact]
        public void CounterCountsTheRisingEdgesWrittenToItsLineUntilStopped()
        {
            // nCount starts at 99, so the final check proves that ReadCounter wrote 3.
            UInt32 nCount = 99;
            IntPtr hDevice = USB3102.USB3102_DEV_Create(0, false);
            USB3102.USB3102_DIO_PARAM DIOParam = AllOutputs();
            Assert.True(USB3102.USB3102_DIO_InitTask(hDevice, 0, ref DIOParam));
            Assert.True(USB3102.USB3102_DIO_WritePort(hDevice, 0, 0));
            // Counts rising edges, and bInitReset = 1 clears the count when the task is
            // initialized.
            USB3102.USB3102_CTR_PARAM CTRParam = new USB3102.USB3102_CTR_PARAM
            {
                nPulseDir = USB3102.USB3102_CTR_PULSEDIR_RISING, bInitReset = 1
            };
            Assert.True(USB3102.USB3102_CTR_InitTask(hDevice, 1, ref CTRParam));
            Assert.True(USB3102.USB3102_CTR_StartTask(hDevice, 1));
            for (int i = 0; i < 3; i++)
            {
                Assert.True(USB3102.USB3102_DIO_WriteLine(hDevice, 0, 1, 1));
                Assert.True(USB3102.USB3102_DIO_WriteLine(hDevice, 0, 1, 0));
                Assert.True(USB3102.USB3102_DIO_WriteLine(hDevice, 0, 0, (UInt32)(i % 2)));
            }
            Assert.True(USB3102.USB3102_CTR_StopTask(hDevice, 1));
            Assert.True(USB3102.USB3102_DIO_WritePort(hDevice, 0, 0xFF));
            Assert.True(USB3102.USB3102_CTR_ReadCounter(hDevice, 1, ref nCount));
            Assert.Equal(3u, nCount);
            Assert.True(USB3102.USB3102_CTR_ReleaseTask(hDevice, 1));
            Assert.True(USB3102.USB3102_DIO_ReleaseTask(hDevice, 0));
        }

        [Fact]
        public void OutputLinesReadBackAndALinePastPortOneIsRefused()
        {
            UInt32 nPortData = 0, nLineData = 0;
            IntPtr hDevice = USB3102.USB3102_DEV_Create(0, false);
            USB3102.USB3102_DIO_PARAM DIOParam = AllOutputs();
            DIOParam.bOutputEn0 = 0;
            Assert.True(USB3102.USB3102_DIO_InitTask(hDevice, 0, ref DIOParam));
            Assert.True(USB3102.USB3102_DIO_WritePort(hDevice, 0, 0xA5));
            Assert.True(USB3102.USB3102_DIO_ReadPort(hDevice, 0, ref nPortData));
            // 0xA5 is 1010 0101 in binary; with bit 0 read as 0 the result is 1010 0100, which is
            // 0xA4.
            Assert.Equal(0xA4u, nPortData); // line 0 is an input, at the default level 0
            UInt32[] bLineDataArray = new UInt32[8];
            Assert.True(USB3102.USB3102_DIO_ReadLines(hDevice, 0, bLineDataArray));
            // Entry i holds line i, so bits 2, 5 and 7 of 0xA4 are the entries set to 1.
            Assert.Equal(new UInt32[] { 0, 0, 1, 0, 0, 1, 0, 1 }, bLineDataArray);

            Assert.True(USB3102.USB3102_DIO_InitTask(hDevice, 1, ref DIOParam));
            Assert.True(USB3102.USB3102_DIO_WriteLine(hDevice, 1, 3, 1));
            Assert.True(USB3102.USB3102_DIO_ReadLine(hDevice, 1, 3, ref nLineData));
            Assert.Equal(1u, nLineData);
            Assert.False(USB3102.USB3102_DIO_WriteLine(hDevice, 1, 4, 1));
            Assert.False(USB3102.USB3102_DIO_ReadLine(hDevice, 1, 4, ref nLineData));
            Assert.True(USB3102.USB3102_DIO_ReleaseTask(hDevice, 0));
            Assert.True(USB3102.USB3102_DIO_ReleaseTask(hDevice, 1));
        }
    }

    /// <summary>Disk files and helpers of USB3102RSV.</summary>
    public class FileAndHelperTests
    {
        [Fact]
        public void WrittenBytesAreReadBackFromTheEndAndAMissingFileIsRefused()
        {
            // A fresh name in the temp folder keeps runs from colliding with an existing file.
            string strFileName = Path.Combine(Path.GetTempPath(), "usb3102-" + Guid.NewGuid() + ".bin");
            byte[] data = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            byte[] back = new byte[16];
            // The file calls take an unmanaged pointer, so the bytes are copied through a 32-byte
            // native buffer.
            IntPtr pBuffer = Marshal.AllocHGlobal(32);
            // The file does not exist yet, so OPEN_EXISTING is refused.
            Assert.Equal((IntPtr)(-1), USB3102RSV.USB3102_FILE_Create(strFileName, USB3102RSV.USB3102_FILE_OPTMODE_OPEN_EXISTING));

            IntPtr hFile = USB3102RSV.USB3102_FILE_Create(strFileName, USB3102RSV.USB3102_FILE_OPTMODE_CREATE_NEW);
            Marshal.Copy(data, 0, pBuffer, 32);
            Assert.Equal(32u, USB3102RSV.USB3102_FILE_Write(hFile, pBuffer, 32));
            // An offset of -16 from the end puts the position at byte 16 of the 32 written.
            Assert.True(USB3102RSV.USB3102_FILE_SetOffset(hFile, -16, USB3102RSV.USB3102_FILE_BASEMODE_END));
            Assert.Equal(16u, USB3102RSV.USB3102_FILE_Read(hFile, pBuffer, 16));
            Marshal.Copy(pBuffer, back, 0, 16);
            // The read gets bytes 16 to 31, which equal the values 16 to 31.
            Assert.Equal(data.Skip(16), back);
            Assert.Equal(32ul, USB3102RSV.USB3102_FILE_GetLength(hFile));
            Assert.True(USB3102RSV.USB3102_FILE_Release(hFile));
            // CREATE_NEW is refused now that the file exists.
            Assert.Equal((IntPtr)(-1), USB3102RSV.USB3102_FILE_Create(strFileName, USB3102RSV.USB3102_FILE_OPTMODE_CREATE_NEW));
            Marshal.FreeHGlobal(pBuffer);
            File.Delete(strFileName);
        }

        [Fact]
        public void CpuTimeGrowsByTheDelayAndAFailedCallLeavesItsError()
        {
            int nRetUnitType = -1;
            // The unit name is written into this 8-byte buffer; passing ref strUnitType[0] passes
            // the start of the array.
            sbyte[] strUnitType = new sbyte[8];
            UInt32 nRetBytes = 0;
            StringBuilder strErrorInfo = new StringBuilder(256);
            double fStart = USB3102RSV.USB3102_AUX_GetCPUTime(USB3102RSV.USB3102_UNIT_TYPE_MS, ref nRetUnitType, ref strUnitType[0]);
            Assert.True(USB3102RSV.USB3102_AUX_DelayTime(20000));
            double fEnd = USB3102RSV.USB3102_AUX_GetCPUTime(USB3102RSV.USB3102_UNIT_TYPE_MS, ref nRetUnitType, ref strUnitType[0]);
            // The elapsed time must be at least 20 ms and at most one second.
            Assert.InRange(fEnd - fStart, 20.0, 1000.0);
            Assert.Equal(USB3102RSV.USB3102_UNIT_TYPE_MS, nRetUnitType);

            // This refused create leaves the error message that is read next.
            Assert.Equal((IntPtr)(-1), USB3102.USB3102_DEV_Create(5, false));
            Assert.True(USB3102RSV.USB3102_AUX_GetLastErrorInfo(strErrorInfo, 256, ref nRetBytes, false));
            Assert.StartsWith("USB3102_DEV_Create: ", strErrorInfo.ToString());
            // nRetBytes must equal the length of the returned text.
            Assert.Equal((int)nRetBytes, strErrorInfo.Length);
        }
    }
}
