/*
 * Declares the constants and static P/Invoke entry points a C# program uses to call the
 * USB3102.DLL library. The entry points cover device lookup and identity, AI and AO calibration,
 * 5V power control, disk file access and small timing and keyboard helpers. The file functions
 * share one IntPtr handle: USB3102_FILE_Create returns it, Read, Write, GetLength and SetOffset
 * take it, and USB3102_FILE_Release frees it. Every member is static and no state is kept, so
 * calls go straight to the native library.
 */
using System;
using System.Runtime.InteropServices;

namespace Sys {
    /// <summary>
    /// All members are constants or static extern methods, so the class is used through its name
    /// and never needs an instance. Device calls take an IntPtr hDevice, but no method here returns
    /// one, so the caller must supply it.
    /// </summary>
    public class USB3102RSV {
        /// <summary>
        /// Values for nOptMode of USB3102_FILE_Create. The numbers 1 to 4 equal the Win32
        /// CreateFile dispositions that have the same names.
        /// </summary>
        public const int USB3102_FILE_OPTMODE_CREATE_NEW = 1;
        public const int USB3102_FILE_OPTMODE_CREATE_ALWAYS = 2;
        public const int USB3102_FILE_OPTMODE_OPEN_EXISTING = 3;
        public const int USB3102_FILE_OPTMODE_OPEN_ALWAYS = 4;
        /// <summary>
        /// Values for nBaseMode of USB3102_FILE_SetOffset, numbered 0 to 2 like the C SEEK_SET,
        /// SEEK_CUR and SEEK_END origins. nOffsetBytes is signed Int64, so a negative offset can be
        /// passed, for example -4 with END (2).
        /// </summary>
        public const int USB3102_FILE_BASEMODE_BEGIN = 0;
        public const int USB3102_FILE_BASEMODE_CURRENT = 1;
        public const int USB3102_FILE_BASEMODE_END = 2;
        /// <summary>
        /// Values for nUnitType of USB3102_AUX_GetCPUTime. Codes 0 to 6 run from the smallest unit
        /// to the largest, nanoseconds through days, so a larger code means a coarser unit.
        /// </summary>
        public const int USB3102_UNIT_TYPE_NS = 0;
        public const int USB3102_UNIT_TYPE_US = 1;
        public const int USB3102_UNIT_TYPE_MS = 2;
        public const int USB3102_UNIT_TYPE_S = 3;
        public const int USB3102_UNIT_TYPE_M = 4;
        public const int USB3102_UNIT_TYPE_H = 5;
        public const int USB3102_UNIT_TYPE_D = 6;
        /// <summary>
        /// AUTO (7) lies outside that 0 to 6 ordered range. GetCPUTime also hands a unit code back
        /// through ref pRetUnitType, which should be compared against these same constants before
        /// the returned double is read as a time in a given unit.
        /// </summary>
        public const int USB3102_UNIT_TYPE_AUTO = 7;
        //***** 使用DLL提供的函数 *****
        //功能：重新配置设备参数。
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_ConfigDialog(UInt32 nDeviceIdx);

        //功能：查找设备
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_Find([Out] Boolean[] bLgcIdxList, [Out] Boolean[] bPhysIdxList, [Out] bool[] bUsedList,
                                                   UInt32 nDemandCnt, ref UInt32 pFoundCnt);

        //功能：检查AI是否已做过校准
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_IsCaled(IntPtr hDevice, ref bool pCaled);

        //功能：AI对内部短路校准
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AI_SelfCal(IntPtr hDevice);

        //功能：检查AO是否已做过校准
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_IsCaled(IntPtr hDevice, ref bool pCaled);

        //功能：AO对内部短路校准
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AO_SelfCal(IntPtr hDevice);

        //功能：获取设备的物理索引
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_GetPhysIdx(IntPtr hDevice, ref uint pPhysIdx);

        //功能：设置设备的物理索引
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_SetPhysIdx(IntPtr hDevice, uint nPhysIdx);

        //功能：获取设备的版本信息
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_GetVersion(IntPtr hDevice, ref UInt32 pDllVer, ref uint pDriverVer,
                                                         ref UInt32 pFirmwareVer);

        //功能：获取设备的序列号
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_GetSerialNum(IntPtr hDevice, ref uint pSerialNum);

        //功能：读取用户定义PID信息
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_GetUserPID(IntPtr hDevice, ref uint pUserPID);

        //功能：保存用户定义PID信息
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_SetUserPID(IntPtr hDevice, uint nUserPID);

        //功能：获取设备的工作模式
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_GetPowerMode(IntPtr hDevice, ref UInt32 pPowerMode);

        //功能：设置设备5V供电电源的开闭
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_SetPower5VState(IntPtr hDevice, bool bEnable);

        //功能：获取设备5V供电电源的开闭状态，以及是否曾经过载
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_DEV_GetPower5VState(IntPtr hDevice, ref bool pEnable, ref bool pOverload);

        //功能：创建文件（磁盘存储）
        [DllImport("USB3102.DLL")]
        public static extern IntPtr USB3102_FILE_Create(string strFileName, int nOptMode);

        //功能：读取文件数据
        [DllImport("USB3102.DLL")]
        public static extern UInt32 USB3102_FILE_Read(IntPtr hFile, IntPtr pDataBuffer, UInt32 nSizeBytes);

        //功能：写入文件数据
        [DllImport("USB3102.DLL")]
        public static extern UInt32 USB3102_FILE_Write(IntPtr hFile, IntPtr pDataBuffer, UInt32 nSizeBytes);

        //功能：获取文件的大小
        [DllImport("USB3102.DLL")]
        public static extern UInt64 USB3102_FILE_GetLength(IntPtr hFile);

        //功能：重新设定文件的存取偏移
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_FILE_SetOffset(IntPtr hFile, Int64 nOffsetBytes, int nBaseMode);

        //功能：获取指定磁盘可用的空间
        [DllImport("USB3102.DLL")]
        public static extern UInt64 USB3102_FILE_GetDiskFreeBytes(string strDiskName);

        //功能：释放文件资源
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_FILE_Release(IntPtr hFile);

        //功能：查询键盘是否有键按下
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AUX_kbhit();

        //功能：接收按键的值
        [DllImport("USB3102.DLL")]
        public static extern sbyte USB3102_AUX_getch();

        //功能：按照微秒延时等待
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AUX_DelayTime(UInt32 nMicrosecond);

        //功能：获取计算机的CPU准确时间
        [DllImport("USB3102.DLL")]
        public static extern double USB3102_AUX_GetCPUTime(int nUnitType, ref int pRetUnitType,
                                                           ref sbyte strUnitType);

        //功能：获取最后错误信息
        [DllImport("USB3102.DLL")]
        public static extern bool USB3102_AUX_GetLastErrorInfo(System.Text.StringBuilder strErrorInfo, UInt32 nInfoBytes, ref UInt32 pRetBytes,
                                                               Boolean bShowDialog);
    }
}
