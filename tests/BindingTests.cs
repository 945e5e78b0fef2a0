using System;
using System.Linq;
using Xunit;

namespace Sys.Tests
{
    /// <summary>J2: device handling through the bindings, on the stand-in's one default device.</summary>
    public class DeviceTests
    {
        [Fact]
        public void OpensByPhysicalIndexAfterSettingItKeepsTheUserPIDAndRefusesAMissingDevice()
        {
            UInt32 nLgcIdx = 9, nPhysIdx = 0, nUserPID = 0;
            IntPtr hDevice = USB3102.USB3102_DEV_Create(0, false);
            Assert.True(USB3102RSV.USB3102_DEV_SetPhysIdx(hDevice, 7));
            Assert.True(USB3102RSV.USB3102_DEV_SetUserPID(hDevice, 0x1234));
            Assert.True(USB3102.USB3102_DEV_Release(hDevice));

            hDevice = USB3102.USB3102_DEV_Create(7, true);
            Assert.True(USB3102.USB3102_DEV_GetCurrentIdx(hDevice, ref nLgcIdx, ref nPhysIdx));
            Assert.Equal((0u, 7u), (nLgcIdx, nPhysIdx));
            Assert.True(USB3102RSV.USB3102_DEV_GetUserPID(hDevice, ref nUserPID));
            Assert.Equal(0x1234u, nUserPID);
            Assert.True(USB3102RSV.USB3102_DEV_SetPhysIdx(hDevice, 0));
            Assert.True(USB3102.USB3102_DEV_Release(hDevice));

            Assert.Equal((IntPtr)(-1), USB3102.USB3102_DEV_Create(7, true));
            Assert.Equal((IntPtr)(-1), USB3102.USB3102_DEV_Create(1, false));
        }
    }

    /// <summary>J3: analog input through the bindings.</summary>
    public class AnalogInputTests
    {
        [Fact]
        public void FiniteTaskOnTheReferenceIsReadScaledBackAndForthAndDone()
        {
            UInt32 nRead = 0, nAvail = 0, nScaled = 0;
            IntPtr hDevice = USB3102.USB3102_DEV_Create(0, false);
            USB3102.USB3102_AI_PARAM AIParam = new USB3102.USB3102_AI_PARAM();
            Assert.True(USB3102.USB3102_AI_ResetParam(hDevice, ref AIParam));
            AIParam.nSampChanCount = 2;
            AIParam.CHParam1.nSampleRange = USB3102.USB3102_AI_SAMPRANGE_N5_P5V;
            AIParam.nSampleSignal = USB3102.USB3102_AI_SAMPSIGNAL_4D096V;
            AIParam.nSampleMode = USB3102.USB3102_AI_SAMPMODE_FINITE;
            AIParam.nSampsPerChan = 100;
            AIParam.fSampleRate = 100.0;
            Assert.True(USB3102.USB3102_AI_InitTask(hDevice, ref AIParam, IntPtr.Zero));
            Assert.True(USB3102.USB3102_AI_StartTask(hDevice));

            double[] fVoltArray = new double[100];
            Int16[] nBinArray = new Int16[100];
            Assert.True(USB3102.USB3102_AI_ReadAnalog(hDevice, fVoltArray, 50, ref nRead, ref nAvail, 1.0));
            Assert.True(USB3102.USB3102_AI_ReadBinary(hDevice, nBinArray, 50, ref nRead, ref nAvail, 1.0));
            Assert.True(USB3102.USB3102_AI_WaitUntilTaskDone(hDevice, 1.0));
            USB3102.USB3102_AI_STATUS status = new USB3102.USB3102_AI_STATUS();
            Assert.True(USB3102.USB3102_AI_GetStatus(hDevice, ref status));
            Assert.Equal((1u, 100L, 0u), (status.bTaskDone, status.nSampsPerChanAcquired, status.nAvailSampsPerChan));
            Assert.All(fVoltArray, fVolt => Assert.InRange(fVolt, 4.096 - 20.0 / 65536, 4.096 + 20.0 / 65536));

            // The second channel's block, on +/-5 V, scales to its volts and back to the same codes.
            USB3102.USB3102_AI_VOLT_RANGE_INFO range = new USB3102.USB3102_AI_VOLT_RANGE_INFO();
            Assert.True(USB3102.USB3102_AI_GetVoltRangeInfo(hDevice, 1, USB3102.USB3102_AI_SAMPRANGE_N5_P5V, ref range));
            double[] fScaled = new double[50];
            Int16[] nBack = new Int16[50];
            Assert.True(USB3102.USB3102_AI_ScaleBinToVolt(ref range, IntPtr.Zero, fScaled, ref nBinArray[50], 50, ref nScaled));
            Assert.All(fScaled, fVolt => Assert.InRange(fVolt, 4.096 - range.fCodeWidth, 4.096 + range.fCodeWidth));
            Assert.True(USB3102.USB3102_AI_ScaleVoltToBin(ref range, IntPtr.Zero, nBack, fScaled, 50, ref nScaled));
            Assert.Equal(nBinArray.Skip(50), nBack);
            Assert.True(USB3102.USB3102_AI_StopTask(hDevice));
            Assert.True(USB3102.USB3102_AI_ReleaseTask(hDevice));

            USB3102.USB3102_AI_SAMP_RATE_INFO rate = new USB3102.USB3102_AI_SAMP_RATE_INFO();
            Assert.True(USB3102.USB3102_AI_GetRateInfo(hDevice, ref rate));
            AIParam.fSampleRate = rate.fMaxRate * 2;
            Assert.False(USB3102.USB3102_AI_VerifyParam(hDevice, ref AIParam));
            USB3102.USB3102_DEV_Release(hDevice);
        }
    }
}
