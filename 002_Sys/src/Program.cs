using System;
using System.Runtime.InteropServices;

namespace Sys
{
    /// <summary>
    /// Holds the state and Win32 and C runtime imports shared with the sampling routine.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Return value of WaitForSingleObject when the event was signalled; other values mean
        /// timeout or failure.
        /// </summary>
        public const Int32 WAIT_OBJECT_0 = 0;

        public static USB3102.USB3102_AI_PARAM AIParam;
        /// <summary>
        /// Indexed by channel number, so it has one range info entry for each possible AI channel.
        /// </summary>
        public static USB3102.USB3102_AI_VOLT_RANGE_INFO[] RangeInfo = new USB3102.USB3102_AI_VOLT_RANGE_INFO[Sys.USB3102.USB3102_AI_MAX_CHANNELS];

        /// <summary>
        /// _kbhit polls without blocking, and _getch then takes the key so it is not seen again.
        /// </summary>
        [DllImport("msvcrt.dll")]
        public static extern int _getch();
        [DllImport("msvcrt.dll")]
        public static extern int _kbhit();
        /// <summary>
        /// The timeout is in milliseconds, whereas the driver calls take seconds.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern int WaitForSingleObject(IntPtr hHandle, int dwMillisenconds);
        /// <summary>
        /// Security attributes are passed as a string, so only null is usable; the handle goes to
        /// the InitTask calls.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern IntPtr CreateEvent(string lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);
    }
}
