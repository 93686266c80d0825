using System.Runtime.InteropServices;

// Native structs that Module1 works on through pointers and byte offsets. Each is opaque and
// fixed-size: the highest offset that Module1 touches on it plus that access's width, rounded up
// to 8. Fields are named only where a file reads them by name. A struct that reaches the device
// keeps its USBX* at an 8-aligned offset that no older line uses.

[StructLayout(LayoutKind.Sequential, Size = 2432)]
struct CCyUSBDevice { }

[StructLayout(LayoutKind.Sequential, Size = 16)]
struct _GUID { }

[StructLayout(LayoutKind.Sequential, Size = 88)]
struct Common_ENV { }

[StructLayout(LayoutKind.Sequential, Size = 432)]
struct Clock_Module { }

[StructLayout(LayoutKind.Sequential, Size = 32)]
struct MY_LOG { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
struct PARA_SETUP { }

// Opaque to this library: the C runtime's and the native support library's own objects, which
// no line reads into.
struct _iobuf { }
struct _OVERLAPPED { }
struct JSYS { }
struct FW_Info { }
struct FW_Installer { }
struct TP { }
struct JEFF_pns { }
struct FU { }

namespace USB
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    struct USBX { }

    [StructLayout(LayoutKind.Sequential, Size = 392)]
    struct USB_IDC { }

    [StructLayout(LayoutKind.Sequential, Size = 608)]
    struct UIDC2 { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    struct PORT_IO { }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    struct USB_DEVICE_INFO { }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    struct USB_DEVICE_INFO1 { }

    [StructLayout(LayoutKind.Sequential, Size = 1124)]
    unsafe struct USB_Group
    {
        public int module_count;
        public fixed int module_sn[32];
        public CCyUSBDevice* device;
    }
}

namespace MOL
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    struct DSP_Filter { }

    [StructLayout(LayoutKind.Sequential, Size = 56)]
    struct FW_ASIC { }

    [StructLayout(LayoutKind.Sequential, Size = 48)]
    struct Message_Center { }

    [StructLayout(LayoutKind.Sequential, Size = 64)]
    struct Module { }

    struct Module_4MUX { }
    struct Module_Specific { }

    [StructLayout(LayoutKind.Sequential, Size = 128)]
    struct Module_Common { }

    [StructLayout(LayoutKind.Sequential, Size = 272)]
    struct Module_FPGA { }

    [StructLayout(LayoutKind.Sequential, Size = 512)]
    struct SIGNATURE_MANAGER { }

    [StructLayout(LayoutKind.Sequential, Size = 40)]
    struct SRAM_PORT { }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    struct USER_DATA { }

    [StructLayout(LayoutKind.Sequential, Size = 184)]
    struct User_Page { }

    [StructLayout(LayoutKind.Sequential, Size = 760)]
    struct WAVEFORM { }

    [StructLayout(LayoutKind.Sequential, Size = 136)]
    struct WF { }

    [StructLayout(LayoutKind.Sequential, Size = 160)]
    struct WF_Manager { }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    struct WF_style { }

    [StructLayout(LayoutKind.Sequential, Size = 13752)]
    struct uPage_Manager { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    struct DDS { }

    namespace Waveform
    {
        [StructLayout(LayoutKind.Sequential, Size = 40)]
        struct WFU { }

        [StructLayout(LayoutKind.Sequential, Size = 16)]
        struct WFU_Marker { }
    }

    namespace AWG
    {
        struct AWG251 { }
        struct AWG_Parser { }
        struct MUXDAC { }
    }

    namespace DSM
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        struct DSM301 { }
        struct DSM_Parser { }
    }

    namespace DSM2
    {
        struct DSM200 { }
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        struct DSM2_CLR { }
    }

    namespace SYN
    {
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        public struct SYN_100 { }

        [StructLayout(LayoutKind.Sequential, Size = 40)]
        public struct SYN_CLR { }
    }

    namespace WM
    {
        [StructLayout(LayoutKind.Sequential, Size = 15016)]
        public unsafe struct WM_CLR
        {
            fixed byte head[20];
            public int Freq_A;
            public int Freq_B;
        }
    }
}
