/*
 * Declares SIGNATURE, a 0x28-byte sequential struct whose Delete passes a native pointer to
 * dll_delete. It also declares the module identifier codes and the MODULE_STATUS values.
 */
using System.Runtime.InteropServices;
using static Module1;

namespace MOL
{
    [StructLayout(LayoutKind.Sequential, Size = 0x28)]
    unsafe partial struct SIGNATURE
    {
        [System.Runtime.CompilerServices.SpecialName]
        public static unsafe void Delete(SIGNATURE* signature)
        {
            dll_delete(signature);
        }
    }

    /// <summary>
    /// Some IDs differ only in the low byte, for example DSM303 0x3300 and DSM304 0x3301, so
    /// comparisons must use the full value.
    /// </summary>
    public enum MODULE_ID : uint
    { 
        DST501 = 0x5001,

        WM401 = 0x4000,

        SYN101 = 0x3100,

        DSM202 = 0x3200,
        DSM372 = 0x3700,
        DSM304 = 0x3301,
        DSM303 = 0x3300,
        DSM302 = 0x3001,

        DWG801 = 0x2400,
        DWG402 = 0x2300,
        DWG240_T = 0x2200,
        DWG202 = 0x2100,

        AWG801 = 0x1800,
        AWG272 = 0x1700,
        AWG452 = 0x1400,
        AWG252 = 0x1000,
    }

    /// <summary>
    /// Each value is a distinct single bit from 0x01 to 0x80, so several can share one uint and be
    /// tested by masking.
    /// </summary>
    public enum MODULE_STATUS : uint
    {
        CLOCK_FREQ_CHANGE = 0x80,//调整了时钟频率
        INF_LOOP = 0x40,//测试正在循环中
        WITH_GUARD_PAGE = 0x20,//带护栏页
        SLAVE = 0x10,//处于从模式
        AUTO_TRIG = 0x08,//处于自动触发模式
        AUTO_SGN = 0x04,//处于自动信号模式
        BURST_MODE = 0x02,//有读写突发传输
        ARMED = 0x01,//已经武装
    }
}
