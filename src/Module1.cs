/*
 * Drives a set of instrument modules by reading and writing raw fields at fixed byte offsets
 * inside unmanaged structures, with C runtime and device library calls imported beside them. Reads
 * and writes of device words go through UsbxIoControl, either as an address-and-value packet from
 * UsbxWrite or as a start address followed by a read from UsbxRead, and that call sends nothing
 * when the USBX's open flag at offset 4 is clear. Several modules keep a shadow of a control word
 * or register in their own memory, change bits there and resend the whole word, so shadow and
 * device agree only while every change goes through these methods. Strings and buffers come from
 * malloc through @new or strasgn and go back through delete or string_delete, and the Delete
 * helpers free an object only when bit 0 of their flags is set. Logging, the page and waveform
 * managers, signature packing and waveform synthesis work out their values in managed code before
 * handing them to these write paths.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal unsafe partial class Module1
{
    // Native functions used by the module code
    [DllImport("libc", EntryPoint = "free"), SuppressUnmanagedCodeSecurity]
    public static extern void delete(void* pointer);
    [DllImport("libc", EntryPoint = "free"), SuppressUnmanagedCodeSecurity]
    public static extern void DeleteArray(void* pointer);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern int fclose(_iobuf* stream);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern _iobuf* fopen(sbyte* fileName, sbyte* mode);
    /// <summary>
    /// C's fprintf takes a variable argument list, and each overload here passes exactly one value,
    /// so the format given must hold exactly one conversion that matches the argument type, such as
    /// %u, %d, %s or %f.
    /// </summary>
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern int fprintf(_iobuf* stream, sbyte* format, uint value);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern int fprintf(_iobuf* stream, sbyte* format, int value);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern int fprintf(_iobuf* stream, sbyte* format, sbyte* value);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern int fprintf(_iobuf* stream, sbyte* format, double value);
    /// <summary>
    /// Returns 0 or 1. For example, 10 is binary 1010, so bit(10, 1) is 1 and bit(10, 2) is 0. C#
    /// uses only the low five bits of a shift count, so an index of 33 reads bit 1.
    /// </summary>
    public static int bit(uint value, uint index) { return (int)(value >> (int)index & 1u); }
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern int fflush(_iobuf* stream);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern int strncmp(sbyte* first, sbyte* second, uint count);
    /// <summary>
    /// The new buffer is strlen + 1 bytes from malloc, so it must later go back through
    /// string_delete or delete.
    /// </summary>
    public static void strasgn(sbyte** target, sbyte* source)
    {
        // Assigns a fresh copy and does not free the old one; callers call string_delete first.
        *target = (sbyte*)@new(strlen(source) + 1u);
        strcpy(*target, source);
    }
    /// <summary>
    /// Frees the string and nulls the field. Because free on a null pointer does nothing, a second
    /// call on the same field is harmless, and strasgn can then refill the field.
    /// </summary>
    public static void string_delete(sbyte** target)
    {
        delete(*target);
        *target = null;
    }
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern JSYS* JsysConstruct(JSYS* system);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void JsysDestroy(JSYS* system);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* strcpy(sbyte* target, sbyte* source);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern uint strlen(sbyte* text);
    [DllImport("libc", EntryPoint = "malloc"), SuppressUnmanagedCodeSecurity]
    public static extern void* @new(uint size);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern FW_Info* FwInfoConstruct(FW_Info* info);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void FwInfoSetText(FW_Info* info, sbyte* text);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void FwInfoAppendText(FW_Info* info, sbyte* text);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern void exit(int code);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* strcat(sbyte* target, sbyte* source);
    [DllImport("msvcrt"), SuppressUnmanagedCodeSecurity]
    public static extern int wcstombs_s(uint* converted, sbyte* target, uint targetSize, char* source, uint count);
    /// <summary>
    /// The PARA_SETUP holds only a copy of the file name in its first field. The file is not opened
    /// here; ParaSetupGetValue reads it and ParaSetupDestroy frees the copy.
    /// </summary>
    public static PARA_SETUP* ParaSetupConstruct(PARA_SETUP* setup, sbyte* fileName)
    {
        strasgn((sbyte**)setup, fileName);
        return setup;
    }
    public static int ParaSetupGetValue(PARA_SETUP* setup, sbyte* key, sbyte* value)
    {
        // The file holds lines key=value, spaces trimmed; lines starting with ';' or '[' are
        // skipped. The first match is copied into value, NUL-terminated.
        string name = new string(key);
        // The whole file is read again on every lookup, so edits made between calls are seen. A
        // missing file ends in the exception File.ReadAllLines throws, not in a return of 0.
        foreach (string line in System.IO.File.ReadAllLines(new string(*(sbyte**)setup))) {
            string text = line.Trim();
            int equals = text.IndexOf('=');
            // The key is compared after trimming and is case-sensitive. With key Port, the line "
            // Port = 5000 " matches, while ";Port=1", "port=1" and a line with no '=' are all
            // skipped.
            if (text.StartsWith(';') || text.StartsWith('[') || equals < 0 || text.Substring(0, equals).Trim() != name) {
                continue;
            }
            // Characters outside ASCII come out as '?'. Nothing here knows the size of the
            // caller's buffer, so it must hold the value plus the terminating NUL.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text.Substring(equals + 1).Trim());
            Marshal.Copy(bytes, 0, (nint)value, bytes.Length);
            value[bytes.Length] = 0;
            return 1;
        }
        // 0 when no line matches, which includes an empty file.
        return 0;
    }
    public static void ParaSetupDestroy(PARA_SETUP* setup) { string_delete((sbyte**)setup); }
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern FW_Installer* FwInstallerConstruct(FW_Installer* installer);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void FwInstallerDestroy(FW_Installer* installer);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void FwInstallerSetOptions(FW_Installer* installer, uint first, uint second);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void FwInstallerSetSource(FW_Installer* installer, sbyte* name);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void FwInstallerSetTarget(FW_Installer* installer, sbyte* name);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool FwInstallerStart(FW_Installer* installer);
    /// <summary>
    /// SramPortOpen allocates its packet buffer through this name, and SramPortClose returns it
    /// with delete.
    /// </summary>
    [DllImport("libc", EntryPoint = "malloc"), SuppressUnmanagedCodeSecurity]
    public static extern void* AllocateBuffer(uint size);
    [DllImport("CyAPI"), SuppressUnmanagedCodeSecurity]
    public static extern int DeviceIoControl(void* device, uint controlCode, void* input, uint inputSize, void* output, uint outputSize, uint* returned, _OVERLAPPED* overlapped);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern void* memset(void* target, int value, uint count);
    [DllImport("CyAPI"), SuppressUnmanagedCodeSecurity]
    public static extern CCyUSBDevice* UsbDeviceConstruct(CCyUSBDevice* device, void* window, _GUID guid, int open);
    [DllImport("CyAPI"), SuppressUnmanagedCodeSecurity]
    public static extern void UsbDeviceDestroy(CCyUSBDevice* device);
    [DllImport("CyAPI"), SuppressUnmanagedCodeSecurity]
    public static extern byte UsbDeviceCount(CCyUSBDevice* device);
    [DllImport("CyAPI"), SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool UsbDeviceOpen(CCyUSBDevice* device, byte index);
    [DllImport("CyAPI"), SuppressUnmanagedCodeSecurity]
    public static extern void UsbDeviceClose(CCyUSBDevice* device);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern double TpGetValue(TP* tp);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern int strcmp(sbyte* first, sbyte* second);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void TpDestroy(TP* tp);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern sbyte TpGetState(TP* tp);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void TpSetParameters(TP* tp, sbyte* first, sbyte* second);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void TpStart(TP* tp);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void TpStop(TP* tp);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern TP* TpConstruct(TP* tp, sbyte* name, uint first, uint second, int third, sbyte fourth, sbyte fifth, sbyte sixth);
    [DllImport("libc"), SuppressUnmanagedCodeSecurity]
    public static extern int atoi(sbyte* text);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void TpLoad(TP* tp, sbyte* name);
    /// <summary>
    /// A nonzero state sets the bit and zero clears it, leaving the other bits alone. For example,
    /// 5 (101) with index 1 and state 1 becomes 7, and with index 0 and state 0 it becomes 4.
    /// </summary>
    public static void set_bit(uint* value, uint index, uint state)
    {
        if (state != 0u) {
            *value |= 1u << (int)index;
        } else {
            *value &= ~(1u << (int)index);
        }
    }
    [DllImport("libm"), SuppressUnmanagedCodeSecurity]
    public static extern double sin(double value);
    [DllImport("libm"), SuppressUnmanagedCodeSecurity]
    public static extern double fabs(double value);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void TpWriteTo(sbyte* name, TP* tp);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void TpInitialize(TP* tp);
    [DllImport("libm"), SuppressUnmanagedCodeSecurity]
    public static extern double pow(double value, double exponent);
    [DllImport("libm"), SuppressUnmanagedCodeSecurity]
    public static extern double cos(double value);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern JEFF_pns* JeffPnsConstruct(JEFF_pns* pns);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void JeffPnsDestroy(JEFF_pns* pns);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void JeffPnsInitialize(JEFF_pns* pns, int branchType, double time, double jeffStep, double asicStep, double arcLength, double arcPhase, int tubType, int option);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern double JeffPnsEvaluate(JEFF_pns* pns, double time);
    [DllImport("libc", EntryPoint = "chdir"), SuppressUnmanagedCodeSecurity]
    public static extern int _chdir(sbyte* path);
    [DllImport("msvcrt"), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* _getdcwd(int drive, sbyte* buffer, int length);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern FU* FileUploaderConstruct(FU* uploader);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void FileUploaderDestroy(FU* uploader);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void FileUploaderReadWrite(FU* uploader, sbyte* fileName);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void FileUploaderSetFile(FU* uploader, sbyte* fileName);
    [DllImport("native_support"), SuppressUnmanagedCodeSecurity]
    public static extern void FileUploaderUpload(FU* uploader);
    [DllImport("libc", EntryPoint = "unlink"), SuppressUnmanagedCodeSecurity]
    public static extern int _unlink(sbyte* fileName);
    [DllImport("kernel32"), SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint milliseconds);

    // ASIC registers
    internal static void AsicSetControlFlag(MOL.FW_ASIC* asic, [MarshalAs(UnmanagedType.U1)] bool enable)
    {
        *(sbyte*)((nint)asic + 52) = (sbyte)(enable ? 1 : 0);
        // The byte at offset 52 shadows the flag so it can be read back without the device.
        // Register 2 receives 1 or 0.
        AsicWriteRegister(asic, 2u, enable ? 1u : 0u);
    }

    /// <summary>
    /// Any nonzero state is stored as 1, so the shadow at offset 16 and register 1 only ever hold 0
    /// or 1. AsicToggleState relies on this.
    /// </summary>
    internal static void AsicSetState(MOL.FW_ASIC* asic, uint state)
    {
        *(int*)((nint)asic + 16) = state != 0u ? 1 : 0;
        AsicWriteRegister(asic, 1u, (uint)*(int*)((nint)asic + 16));
    }

    internal static void AsicToggleState(MOL.FW_ASIC* asic)
    {
        // The toggle reads the shadow, not the device, so it flips whatever this code last wrote.
        AsicSetState(asic, *(int*)((nint)asic + 16) != 0 ? 0u : 1u);
    }

    internal static void AsicSetConfig(MOL.FW_ASIC* asic, uint config)
    {
        // 262143 is 0x3FFFF, so only the low 18 bits are kept. They are shadowed at offset 20
        // before going to register 3.
        config &= 262143u;
        *(int*)((nint)asic + 20) = (int)config;
        AsicWriteRegister(asic, 3u, (uint)*(int*)((nint)asic + 20));
    }

    internal static void AsicSetConfigLow(MOL.FW_ASIC* asic, uint value)
    {
        // -256 is ~0xFF, so the low byte of the shadowed config is replaced and bits 8 and up stay
        // as they were. Example: config 0x12345 with value 0xAB becomes 0x123AB and is resent to
        // register 3.
        int* config = (int*)((nint)asic + 20);
        *config = (*config & -256) | (int)(value & 255u);
        AsicWriteRegister(asic, 3u, (uint)*config);
    }

    internal static void AsicSetConfigHigh(MOL.FW_ASIC* asic, uint value)
    {
        // -65281 is ~0xFF00, so only bits 8 to 15 change. Example: config 0x12345 with value 0xAB
        // becomes 0x1AB45.
        int* config = (int*)((nint)asic + 20);
        *config = (*config & -65281) | (int)(value & 255u) << 8;
        AsicWriteRegister(asic, 3u, (uint)*config);
    }

    /// <summary>
    /// All three channel setters share register 4 and put the channel number in bits 8 and 9.
    /// Channel 0 sends the bare byte, channel 1 adds 0x100 and channel 2 adds 0x200, so 0x3C goes
    /// out as 0x3C, 0x13C or 0x23C. Each channel's byte is shadowed at offsets 4, 8 and 12.
    /// </summary>
    internal static void AsicSetChannel0(MOL.FW_ASIC* asic, uint value)
    {
        value &= 255u;
        *(int*)((nint)asic + 4) = (int)value;
        AsicWriteRegister(asic, 4u, value);
    }

    internal static void AsicSetChannel1(MOL.FW_ASIC* asic, uint value)
    {
        value &= 255u;
        *(int*)((nint)asic + 8) = (int)value;
        AsicWriteRegister(asic, 4u, value | 256u);
    }

    internal static void AsicSetChannel2(MOL.FW_ASIC* asic, uint value)
    {
        value &= 255u;
        *(int*)((nint)asic + 12) = (int)value;
        AsicWriteRegister(asic, 4u, value | 512u);
    }

    /// <summary>
    /// Changes one bit of channel 0's shadow at offset 4 and resends it through AsicSetChannel0.
    /// That call masks to 8 bits and stores the masked value, so a bitIndex of 8 or more leaves no
    /// lasting change.
    /// </summary>
    internal static void AsicSetChannel0Bit(MOL.FW_ASIC* asic, uint on, uint bitIndex)
    {
        uint mask = 1u << (int)bitIndex;
        int* channel = (int*)((nint)asic + 4);
        if (on != 0u) {
            *channel |= (int)mask;
        } else {
            *channel &= ~(int)mask;
        }
        AsicSetChannel0(asic, (uint)*channel);
    }

    internal static void AsicSetMode(MOL.FW_ASIC* asic, uint value)
    {
        // Register 8 has no shadow, so the mode cannot be read back here.
        AsicWriteRegister(asic, 8u, value);
    }

    internal static void AsicWriteRegister(MOL.FW_ASIC* asic, uint index, uint value)
    {
        // The ASIC reaches its device through the USBX at offset 24.
        UsbxWrite(*(USB.USBX**)((nint)asic + 24), index, value);
    }

    // Log shortcuts
    internal static void LogWrite(MY_LOG* log, [MarshalAs(UnmanagedType.U1)] bool value, sbyte* format) { LogPrint(log, value, format); }
    internal static void LogWrite(MY_LOG* log, int value, sbyte* format) { LogPrint(log, value, format); }
    internal static void LogWrite(MY_LOG* log, uint value, sbyte* format) { LogPrint(log, value, format); }
    internal static void LogWrite(MY_LOG* log, sbyte* text) { LogPrint(log, text); }
    internal static void LogWrite(MY_LOG* log, sbyte* value, sbyte* format) { LogPrint(log, value, format); }
    internal static void LogWrite(MY_LOG* log, double value, sbyte* format) { LogPrint(log, value, format); }

    internal static void ModuleFpgaDestroy(MOL.Module_FPGA* fpga) { }
    internal static void ModuleSpecificDestroy(MOL.Module_Specific* module) { }
    internal static void ModuleDestroy(MOL.Module* module) { Module4MuxDestroy((MOL.Module_4MUX*)module); }
    internal static void Module4MuxDestroy(MOL.Module_4MUX* module) { }

    internal static void UserPageDestroy(MOL.User_Page* page)
    {
        // The log sits at offset 116 of the page. A null page hands null to LogDestroy, which then
        // does nothing.
        MY_LOG* log = page != null ? (MY_LOG*)((nint)page + 116) : null;
        LogDestroy(log);
    }

    internal static void MuxDacDestroy(MOL.AWG.MUXDAC* dac) { }

    internal static uint Awg251PackAddress(MOL.AWG.AWG251* awg, uint address)
    {
        // Keeps the low 16 bits and moves bits 16 and 17 (mask 0x30000) up to bits 22 and 23;
        // higher bits are dropped. Example: 0x2ABCD gives 0x80ABCD. The awg argument is not read.
        return address & 65535u | (address & 196608u) << 6;
    }

    internal static void AwgParserDestroy(MOL.AWG.AWG_Parser* parser) { Awg251Destroy((MOL.AWG.AWG251*)parser); }
    internal static void Awg251Destroy(MOL.AWG.AWG251* awg) { }

    // Clock module
    internal static void ClockSetLowerLimit(Clock_Module* clock, double frequency) { ClockSetValue(clock, 1u, frequency); }
    internal static void ClockSetUpperLimit(Clock_Module* clock, double frequency) { ClockSetValue(clock, 2u, frequency); }
    internal static void ClockSetReference(Clock_Module* clock, double frequency) { ClockSetValue(clock, 3u, frequency); }
    /// <summary>
    /// The stored output is 1000 times the argument, so 2.5 is stored as 2500. The limits and the
    /// reference are stored as given.
    /// </summary>
    internal static void ClockSetOutput(Clock_Module* clock, double frequency) { ClockSetValue(clock, 0u, frequency * 1000d); }
    /// <summary>
    /// The PLL count lives at offset 396, just before the four values that ClockSetValue writes.
    /// </summary>
    internal static void ClockSetPllCount(Clock_Module* clock, uint count) { *(int*)((nint)clock + 396) = (int)count; }
    /// <summary>
    /// Copies the whole USB_IDC by value over the start of the clock. Pointers inside it, such as
    /// the log buffer at offset 372, are then shared with the source device, not duplicated.
    /// </summary>
    internal static void ClockAttach(Clock_Module* clock, USB.USB_IDC* device) { UsbIdcCopy((USB.USB_IDC*)clock, device); }
    /// <summary>
    /// The four values sit after the PLL count, from offset 400: 0 output, 1 lower, 2 upper and 3
    /// reference.
    /// </summary>
    internal static void ClockSetValue(Clock_Module* clock, uint index, double value) { *(double*)((nint)clock + 400 + index * 8) = value; }

    internal static Common_ENV* CommonEnvConstruct(Common_ENV* env)
    {
        // The env begins with its JSYS part. After the native constructor runs, the string the
        // JSYS part holds at offset 52 is copied into a fresh buffer at offset 76, which
        // CommonEnvDestroy frees.
        JsysConstruct((JSYS*)env);
        *(int*)((nint)env + 76) = 0;
        strasgn((sbyte**)((nint)env + 76), *(sbyte**)((nint)env + 52));
        return env;
    }

    internal static void CommonEnvDestroy(Common_ENV* env)
    {
        // The copy at 76 is freed before the JSYS part is destroyed, the reverse of construction.
        string_delete((sbyte**)((nint)env + 76));
        JsysDestroy((JSYS*)env);
    }

    internal static Clock_Module* ClockModuleConstruct(Clock_Module* clock)
    {
        // UsbIdcConstruct zeroes only the USB_IDC part. The limits of 2e9 and 2.1e9, the 1e6
        // reference, a zero output and a PLL count of 96 are then set one by one.
        UsbIdcConstruct((USB.USB_IDC*)clock);
        ClockSetLowerLimit(clock, 2e+09);
        ClockSetUpperLimit(clock, 2.1e+09);
        ClockSetReference(clock, 1e+06);
        ClockSetOutput(clock, 0d);
        *(int*)((nint)clock + 396) = 96;
        return clock;
    }

    // DSM modules
    internal static void Dsm301Start(MOL.DSM.DSM301* dsm, uint value, uint unused) { Dsm301Start(dsm, value); }
    /// <summary>
    /// Stop without a value writes 0 to the control word.
    /// </summary>
    internal static void Dsm301Stop(MOL.DSM.DSM301* dsm) { Dsm301Stop(dsm, 0u); }
    /// <summary>
    /// Start, stop and the DDS write the module control word 0x10 through the USBX at offset 0.
    /// </summary>
    internal static void Dsm301Start(MOL.DSM.DSM301* dsm, uint value) { UsbxWrite(*(USB.USBX**)dsm, 16u, value); }
    internal static void Dsm301Stop(MOL.DSM.DSM301* dsm, uint value) { UsbxWrite(*(USB.USBX**)dsm, 16u, value); }
    internal static void Dsm301Destroy(MOL.DSM.DSM301* dsm) { }

    internal static uint Dsm301CheckLength(MOL.DSM.DSM301* dsm, uint length)
    {
        // 0 means accepted: lengths from 16 to 4096 inclusive. Anything else, including 0, returns
        // 32768 (0x8000). The dsm argument is not read.
        return length >= 16u && length <= 4096u ? 0u : 32768u;
    }

    internal static uint Dsm301PackAddress(MOL.DSM.DSM301* dsm, uint address)
    {
        // Same packing as Awg251PackAddress. Example: 0x30010 gives 0xC00010.
        return address & 65535u | (address & 196608u) << 6;
    }

    /// <summary>
    /// The DSM200 start, stop and reset calls do nothing, and its status is always 0; nothing is
    /// sent to a device.
    /// </summary>
    internal static void Dsm200Start(MOL.DSM2.DSM200* dsm, uint value) { }
    internal static void Dsm200Start(MOL.DSM2.DSM200* dsm, uint value, uint option) { }
    internal static void Dsm200Stop(MOL.DSM2.DSM200* dsm, uint value, uint option) { }
    internal static void Dsm200Stop(MOL.DSM2.DSM200* dsm) { }
    internal static void Dsm200Start(MOL.DSM2.DSM200* dsm) { }
    internal static void Dsm200Reset(MOL.DSM2.DSM200* dsm) { }
    internal static uint Dsm200GetStatus(MOL.DSM2.DSM200* dsm, uint value) { return 0u; }

    /// <summary>
    /// The DSM2_CLR is treated as a DDS, so its first field must be the USBX pointer; a reset
    /// writes 0 to word 0x10.
    /// </summary>
    internal static void Dsm2ClrReset(MOL.DSM2.DSM2_CLR* clr) { DdsWrite((MOL.DDS*)clr, 0u); }
    internal static void DsmParserDestroy(MOL.DSM.DSM_Parser* parser) { Dsm301Destroy((MOL.DSM.DSM301*)parser); }
    internal static void DdsWrite(MOL.DDS* dds, uint value) { UsbxWrite(*(USB.USBX**)dds, 16u, value); }

    internal static void WfManagerFlush(MOL.WF_Manager* manager)
    {
        // The waveform manager's stream pointer sits at offset 136, right after its count at 132.
        fflush(*(_iobuf**)((nint)manager + 136));
    }

    internal static void* SignatureManagerDelete(MOL.SIGNATURE_MANAGER* manager, uint flags)
    {
        // Destroys first, then frees the memory only when bit 0 of flags is set. The same call
        // therefore serves objects held inside others (flags 0) and objects from @new (flags 1).
        // With bit 0 set, the pointer returned no longer points at live memory; FwInstallerDelete,
        // UsbDeviceDelete, SignatureDelete, JeffPnsDelete and WfStyleDelete follow the same rule.
        SignatureManagerDestroy(manager);
        if ((flags & 1u) != 0u) {
            delete(manager);
        }
        return manager;
    }

    internal static void* FwInstallerDelete(FW_Installer* installer, uint flags)
    {
        FwInstallerDestroy(installer);
        if ((flags & 1u) != 0u) {
            delete(installer);
        }
        return installer;
    }

    // USB devices
    internal static void* UsbDeviceGetHandle(CCyUSBDevice* device)
    {
        // The handle is read straight from offset 2420 of the device object; UsbxIoControl hands
        // it to DeviceIoControl.
        return *(void**)((nint)device + 2420);
    }

    /// <summary>
    /// Zeroes six words. The first two are the string pointers that DeviceInfoDestroy frees, so
    /// construction must come before any destroy.
    /// </summary>
    internal static USB.USB_DEVICE_INFO* DeviceInfoConstruct(USB.USB_DEVICE_INFO* info)
    {
        *(int*)info = 0;
        *(int*)((nint)info + 4) = 0;
        *(int*)((nint)info + 20) = 0;
        *(int*)((nint)info + 16) = 0;
        *(int*)((nint)info + 12) = 0;
        *(int*)((nint)info + 8) = 0;
        return info;
    }

    internal static void DeviceInfoDestroy(USB.USB_DEVICE_INFO* info)
    {
        string_delete((sbyte**)info);
        string_delete((sbyte**)((nint)info + 4));
        *(int*)((nint)info + 4) = 0;
        *(int*)info = 0;
    }

    /// <summary>
    /// Unlike USB_DEVICE_INFO, the words at offsets 8 and 12 start at 1. Only the string at offset
    /// 0 is owned here and freed by DeviceInfo1Destroy.
    /// </summary>
    internal static USB.USB_DEVICE_INFO1* DeviceInfo1Construct(USB.USB_DEVICE_INFO1* info)
    {
        *(int*)info = 0;
        *(int*)((nint)info + 20) = 0;
        *(int*)((nint)info + 16) = 0;
        *(int*)((nint)info + 4) = 0;
        *(int*)((nint)info + 12) = 1;
        *(int*)((nint)info + 8) = 1;
        return info;
    }

    internal static void DeviceInfo1Destroy(USB.USB_DEVICE_INFO1* info)
    {
        string_delete((sbyte**)info);
        *(int*)info = 0;
    }

    internal static void* UsbDeviceDelete(CCyUSBDevice* device, uint flags)
    {
        UsbDeviceDestroy(device);
        if ((flags & 1u) != 0u) {
            delete(device);
        }
        return device;
    }

    // Control codes of the driver's calls; the stand-in for the USB stack uses the same.
    internal const uint IOCTL_USB_READ = 0x220010u;
    internal const uint IOCTL_USB_WRITE = 0x220014u;
    internal const uint IOCTL_USB_CONTROL = 0x220018u;

    internal static CCyUSBDevice* UsbDeviceCreate()
    {
        // Devices are looked up through the CyUSB driver's interface GUID.
        _GUID guid;
        *(Guid*)&guid = new Guid("AE18AA60-7F6A-11D4-97DD-00010229B959");
        // The object's memory comes from @new, so it must go back through UsbDeviceDelete with
        // flag 1, which runs the native destroy and then free. The window argument is null, and 1
        // is passed as the last constructor argument.
        return UsbDeviceConstruct((CCyUSBDevice*)@new((uint)sizeof(CCyUSBDevice)), null, guid, 1);
    }

    internal static void dll_delete(void* pointer) { delete(pointer); }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool UsbIdcIsOpen(USB.USB_IDC* device)
    {
        // Bit 0 of the flags word at offset 268 marks the device open. Bit 1 of the same word
        // picks the fast path in UsbIdcDownload.
        return (*(int*)((nint)device + 268) & 1) != 0;
    }

    internal static void UsbIdcAppendLog(USB.USB_IDC* device, sbyte* text)
    {
        sbyte* log = *(sbyte**)((nint)device + 372);
        // A null buffer means no log, and the text is dropped. strcat does no size check, so the
        // buffer must already have room.
        if (log != null) {
            strcat(log, text);
        }
    }

    internal static void UsbIdcDownload(USB.USB_IDC* device)
    {
        UsbIdcPrepare(device);
        // With bit 1 of the flags at 268 set, a single request carries the word at 376. Otherwise
        // two requests carry the words at 384 and 388. Both paths send to the address at 380.
        // UsbIdcPrepare does nothing first.
        if ((*(int*)((nint)device + 268) & 2) != 0) {
            UsbIdcDownloadFast(device, (uint)*(int*)((nint)device + 380), (uint)*(int*)((nint)device + 376));
        } else {
            UsbIdcDownloadSlow(device, (uint)*(int*)((nint)device + 380), *(int*)((nint)device + 384), *(int*)((nint)device + 388));
        }
    }

    internal static void UsbIdcRead(USB.USB_IDC* device, uint address, uint* data) { UsbIdcReadBlock(device, address, data); }
    /// <summary>
    /// A block is 64 words, 256 bytes, so data must have room for 64 uints.
    /// </summary>
    internal static void UsbIdcReadBlock(USB.USB_IDC* device, uint address, uint* data) { UsbxRead((USB.USBX*)device, address, data, 64); }
    internal static void UsbIdcRead(USB.USB_IDC* device, uint address, uint* data, int count) { UsbxRead((USB.USBX*)device, address, data, count); }
    /// <summary>
    /// This form always sends request 0xA0.
    /// </summary>
    internal static void UsbIdcVendorRequest(USB.USB_IDC* device, uint value, uint index, uint* data) { UsbIdcVendorRequest(device, 0xA0, value, index, data); }

    internal static void UsbGroupAppendComment(USB.USB_Group* group, sbyte* text)
    {
        // The comment text sits at offset 868 and grows with each call until UsbGroupClear runs.
        // strcat adds no bound, so the buffer must have room for everything appended.
        strcat((sbyte*)((nint)group + 868), text);
    }

    /// <summary>
    /// A NUL in the first byte empties the comment without freeing anything, and the word at 864 is
    /// zeroed alongside it.
    /// </summary>
    internal static void UsbGroupClear(USB.USB_Group* group)
    {
        *(int*)((nint)group + 864) = 0;
        *(sbyte*)((nint)group + 868) = 0;
    }

    internal static void unsafe_call_open(USB.USB_Group* group)
    {
        // Clearing first drops any comment left over from an earlier scan.
        UsbGroupClear(group);
        // The device object created here stays in the group until unsafe_call_close deletes it.
        group->device = UsbDeviceCreate();
        // An open USBX on the stack reads word 0, the serial number, of each device in turn.
        USB.USBX* usbx = stackalloc USB.USBX[1];
        *(int*)((nint)usbx + 4) = 1;
        *(CCyUSBDevice**)((nint)usbx + 8) = group->device;
        // The native count is a byte, so at most 255 devices are scanned. module_sn must hold
        // module_count entries.
        group->module_count = UsbDeviceCount(group->device);
        for (byte i = 0; i < group->module_count; i++) {
            // Each index is opened in turn on the one device object, so the last index stays open
            // after the loop.
            UsbDeviceOpen(group->device, i);
            UsbxRead(usbx, 0u, (uint*)(group->module_sn + i), 1);
        }
    }

    internal static void unsafe_call_close(USB.USB_Group* group)
    {
        // Flag 1 also frees the device object, and module_count drops to 0 so that the loop in a
        // later scan starts from an empty group.
        UsbDeviceDelete(group->device, 1u);
        group->module_count = 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool UsbxIsOpen(USB.USBX* device)
    {
        // The open flag is the word at offset 4; UsbxOpen and UsbxClose set and clear it together
        // with the device pointer at offset 8.
        return *(int*)((nint)device + 4) != 0;
    }

    internal static void UsbxWrite(USB.USBX* device, byte* data) { UsbxWrite(device, data, 1023); }

    /// <summary>
    /// Every read and write goes through here, so a closed device is skipped in one place.
    /// </summary>
    internal static void UsbxIoControl(USB.USBX* device, uint code, void* input, uint inputSize, void* output, uint outputSize)
    {
        if (UsbxIsOpen(device)) {
            // Neither the byte count nor the native call's result is passed back. Callers see only
            // what lands in their output buffers, and on a closed device those keep their previous
            // contents.
            uint returned;
            DeviceIoControl(UsbDeviceGetHandle(*(CCyUSBDevice**)((nint)device + 8)), code, input, inputSize, output, outputSize, &returned, null);
        }
    }

    /// <summary>
    /// Writes a packet whose first word is the word address where the rest lands.
    /// </summary>
    internal static void UsbxWrite(USB.USBX* device, byte* data, int length) { UsbxIoControl(device, IOCTL_USB_WRITE, data, (uint)length, null, 0u); }

    internal static void UsbxWrite(USB.USBX* device, uint address, uint value)
    {
        // Example: UsbxWrite(device, 16, 1) sends the 8 bytes of the words 0x10 and 1, which
        // writes 1 to word 0x10.
        uint* packet = stackalloc uint[] { address, value };
        UsbxWrite(device, (byte*)packet, 8);
    }

    /// <summary>
    /// The 4-byte start address is the input and count words the output, so a count of 64 asks for
    /// 256 bytes. The parameter's own address serves as the input buffer.
    /// </summary>
    internal static void UsbxRead(USB.USBX* device, uint address, uint* data, int count) { UsbxIoControl(device, IOCTL_USB_READ, &address, 4u, data, (uint)count * 4u); }

    /// <summary>
    /// The packet is the 1023-byte form that UsbxWrite sends: the word address it names in its
    /// first word, then the 254 whole words that follow.
    /// </summary>
    internal static void UsbxReadPacket(USB.USBX* device, byte* data) { UsbxRead(device, *(uint*)data, (uint*)data + 1, 254); }

    internal static void UsbIdcVendorRequest(USB.USB_IDC* device, byte request, uint value, uint index, uint* data)
    {
        // Four words go out, 16 bytes in all: request, value, index and the word at data. Nothing
        // is read back into data.
        uint* packet = stackalloc uint[] { request, value, index, *data };
        UsbxIoControl((USB.USBX*)device, IOCTL_USB_CONTROL, packet, 16u, null, 0u);
    }

    internal static void UsbxOpen(USB.USBX* device, uint serial)
    {
        // The device is stored and marked open before probing, because UsbxRead goes through
        // UsbxIoControl, which skips closed devices.
        CCyUSBDevice* usb = UsbDeviceCreate();
        *(CCyUSBDevice**)((nint)device + 8) = usb;
        *(int*)((nint)device + 4) = 1;
        // Keeps the first device whose word 0, its serial number, matches; with none it closes.
        for (byte i = 0; i < UsbDeviceCount(usb); i++) {
            // number restarts at 0 on each round, so a serial read from an earlier device is never
            // compared again. An index that fails to open is passed over without a read.
            uint number = 0u;
            if (UsbDeviceOpen(usb, i)) {
                UsbxRead(device, 0u, &number, 1);
                if (number == serial) {
                    return;
                }
            }
        }
        UsbxClose(device);
    }

    internal static void UsbxClose(USB.USBX* device)
    {
        CCyUSBDevice* usb = *(CCyUSBDevice**)((nint)device + 8);
        // Closing twice is harmless: the second call finds a null device and only clears the
        // fields again.
        if (usb != null) {
            UsbDeviceDelete(usb, 1u);
        }
        *(CCyUSBDevice**)((nint)device + 8) = null;
        *(int*)((nint)device + 4) = 0;
    }

    internal static USB.USB_IDC* UsbIdcConstruct(USB.USB_IDC* device)
    {
        // Zeroes all of the USB_IDC, so the open flag, the log pointer and the download fields
        // start as 0 or null.
        memset(device, 0, (uint)sizeof(USB.USB_IDC));
        return device;
    }

    internal static void UsbIdcCopy(USB.USB_IDC* target, USB.USB_IDC* source) { *target = *source; }
    internal static void UsbIdcPrepare(USB.USB_IDC* device) { }
    /// <summary>
    /// This resolves to the four-argument UsbIdcVendorRequest, so the request is 0xA0, with the
    /// address as value, index 0 and the word as data.
    /// </summary>
    internal static void UsbIdcDownloadFast(USB.USB_IDC* device, uint address, uint value) { UsbIdcVendorRequest(device, address, 0u, &value); }

    /// <summary>
    /// Two 0xA0 requests go to the same address in order: index 0 carries first and index 1 carries
    /// second.
    /// </summary>
    internal static void UsbIdcDownloadSlow(USB.USB_IDC* device, uint address, int first, int second)
    {
        uint value = (uint)first;
        UsbIdcVendorRequest(device, address, 0u, &value);
        value = (uint)second;
        UsbIdcVendorRequest(device, address, 1u, &value);
    }

    // Message center
    internal static void MessageCenterDestroy(MOL.Message_Center* center)
    {
        // Frees the eight string buffers at offsets 4 to 32 and nulls each one. The size words at
        // 36 and 40 are left alone.
        for (int offset = 4; offset <= 32; offset += 4) {
            string_delete((sbyte**)((nint)center + offset));
        }
    }

    /// <summary>
    /// The setters copy into the existing buffers with strcpy or strcat and never allocate, so each
    /// buffer must already exist and be large enough. The offsets are 4 IP, 8 port, 12 local port,
    /// 16 command, 20 and 24 outgoing UDP and TCP data, and 28 and 32 incoming UDP and TCP data.
    /// </summary>
    internal static void MessageCenterSetPort(MOL.Message_Center* center, sbyte* text) { strcpy(*(sbyte**)((nint)center + 8), text); }
    internal static void MessageCenterAppendPort(MOL.Message_Center* center, sbyte* text) { strcat(*(sbyte**)((nint)center + 8), text); }
    internal static sbyte* MessageCenterGetPort(MOL.Message_Center* center) { return *(sbyte**)((nint)center + 8); }
    internal static void MessageCenterSetIp(MOL.Message_Center* center, sbyte* text) { strcpy(*(sbyte**)((nint)center + 4), text); }
    internal static void MessageCenterAppendIp(MOL.Message_Center* center, sbyte* text) { strcat(*(sbyte**)((nint)center + 4), text); }
    internal static sbyte* MessageCenterGetIp(MOL.Message_Center* center) { return *(sbyte**)((nint)center + 4); }
    internal static void MessageCenterSetLocalPort(MOL.Message_Center* center, sbyte* text) { strcpy(*(sbyte**)((nint)center + 12), text); }
    internal static void MessageCenterAppendLocalPort(MOL.Message_Center* center, sbyte* text) { strcat(*(sbyte**)((nint)center + 12), text); }
    internal static sbyte* MessageCenterGetLocalPort(MOL.Message_Center* center) { return *(sbyte**)((nint)center + 12); }
    internal static void MessageCenterSetCommand(MOL.Message_Center* center, sbyte* text) { strcpy(*(sbyte**)((nint)center + 16), text); }
    internal static void MessageCenterAppendCommand(MOL.Message_Center* center, sbyte* text) { strcat(*(sbyte**)((nint)center + 16), text); }
    internal static sbyte* MessageCenterGetCommand(MOL.Message_Center* center) { return *(sbyte**)((nint)center + 16); }
    internal static void MessageCenterSetSendUdpData(MOL.Message_Center* center, sbyte* text) { strcpy(*(sbyte**)((nint)center + 20), text); }
    internal static void MessageCenterAppendSendUdpData(MOL.Message_Center* center, sbyte* text) { strcat(*(sbyte**)((nint)center + 20), text); }
    internal static sbyte* MessageCenterGetSendUdpData(MOL.Message_Center* center) { return *(sbyte**)((nint)center + 20); }
    internal static void MessageCenterSetSendTcpData(MOL.Message_Center* center, sbyte* text) { strcpy(*(sbyte**)((nint)center + 24), text); }
    internal static void MessageCenterAppendSendTcpData(MOL.Message_Center* center, sbyte* text) { strcat(*(sbyte**)((nint)center + 24), text); }
    internal static sbyte* MessageCenterGetSendTcpData(MOL.Message_Center* center) { return *(sbyte**)((nint)center + 24); }
    internal static void MessageCenterSetReceiveUdpData(MOL.Message_Center* center, sbyte* text) { strcpy(*(sbyte**)((nint)center + 28), text); }
    internal static void MessageCenterAppendReceiveUdpData(MOL.Message_Center* center, sbyte* text) { strcat(*(sbyte**)((nint)center + 28), text); }
    internal static sbyte* MessageCenterGetReceiveUdpData(MOL.Message_Center* center) { return *(sbyte**)((nint)center + 28); }
    internal static void MessageCenterSetReceiveTcpData(MOL.Message_Center* center, sbyte* text) { strcpy(*(sbyte**)((nint)center + 32), text); }
    internal static void MessageCenterAppendReceiveTcpData(MOL.Message_Center* center, sbyte* text) { strcat(*(sbyte**)((nint)center + 32), text); }
    internal static sbyte* MessageCenterGetReceiveTcpData(MOL.Message_Center* center) { return *(sbyte**)((nint)center + 32); }
    /// <summary>
    /// The UDP sizes are plain words at 36 and 40, set and read with no link to the data buffers.
    /// </summary>
    internal static void MessageCenterSetSendUdpSize(MOL.Message_Center* center, uint size) { *(int*)((nint)center + 36) = (int)size; }
    internal static uint MessageCenterGetSendUdpSize(MOL.Message_Center* center) { return (uint)*(int*)((nint)center + 36); }
    internal static void MessageCenterSetReceiveUdpSize(MOL.Message_Center* center, uint size) { *(int*)((nint)center + 40) = (int)size; }
    internal static uint MessageCenterGetReceiveUdpSize(MOL.Message_Center* center) { return (uint)*(int*)((nint)center + 40); }

    // Module base
    internal static void ModuleSetEnable(MOL.Module* module, uint enable)
    {
        // Any nonzero value enables. For example, 2 becomes true and writes 1 to the control word.
        ModuleSetEnable(module, enable != 0u);
    }

    /// <summary>
    /// The slot is kept only at offset 60 and is not sent to the device here.
    /// </summary>
    internal static void ModuleSetSlot(MOL.Module* module, uint slot) { *(int*)((nint)module + 60) = (int)slot; }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ModuleIsReady(MOL.Module* module)
    {
        // Bit 2 of status word 0x11. On a closed device the read is skipped, the status stays 0
        // and the module reports not ready.
        return (ModuleGetStatus(module) & 4u) != 0u;
    }

    internal static void ModuleSetOption(MOL.Module* module, uint option) { }

    /// <summary>
    /// The module reaches its device through the USBX at offset 0: the enable goes to the control
    /// word 0x10 and the status is read from word 0x11.
    /// </summary>
    internal static void ModuleSetEnable(MOL.Module* module, [MarshalAs(UnmanagedType.U1)] bool enable) { UsbxWrite(*(USB.USBX**)module, 16u, enable ? 1u : 0u); }

    internal static uint ModuleGetStatus(MOL.Module* module)
    {
        // Starts at 0 so that a skipped read returns 0 rather than stack garbage.
        uint status = 0u;
        UsbxRead(*(USB.USBX**)module, 17u, &status, 1);
        return status;
    }

    // Module common information
    internal static void CommonSetDescription(MOL.Module_Common* common, sbyte* text)
    {
        // The old text is freed before the copy, so repeated calls do not leak. The setters for
        // the strings at 12, 16, 20, 24 and 116 follow the same pattern.
        string_delete((sbyte**)((nint)common + 76));
        strasgn((sbyte**)((nint)common + 76), text);
    }

    internal static void CommonSetComment(MOL.Module_Common* common, sbyte* text)
    {
        string_delete((sbyte**)((nint)common + 116));
        strasgn((sbyte**)((nint)common + 116), text);
    }

    /// <summary>
    /// Bytes from 32 up move down by 31 and bytes below 32 move up by 214, with byte arithmetic
    /// wrapping. For example, 'A' (65) becomes 34 and 0 becomes 214. length is a byte, so at most
    /// 255 bytes are changed in place.
    /// </summary>
    internal static void CommonEncodeText(MOL.Module_Common* common, byte* text, byte length)
    {
        for (short i = 0; i < length; i++) {
            text[i] = (byte)(text[i] >= 32 ? text[i] - 31 : text[i] + 214);
        }
    }

    internal static void CommonDecodeText(MOL.Module_Common* common, byte* text, byte length)
    {
        for (short i = 0; i < length; i++) {
            // The reverse mapping: 34 becomes 65 and 214 becomes 0.
            text[i] = (byte)(text[i] >= 214 ? text[i] - 214 : text[i] + 31);
        }
    }

    internal static void CommonSetKernelVersion(MOL.Module_Common* common, sbyte* text)
    {
        string_delete((sbyte**)((nint)common + 12));
        strasgn((sbyte**)((nint)common + 12), text);
    }

    internal static void CommonSetLibraryVersion(MOL.Module_Common* common, sbyte* text)
    {
        string_delete((sbyte**)((nint)common + 16));
        strasgn((sbyte**)((nint)common + 16), text);
    }

    internal static void CommonSetSerialNumber(MOL.Module_Common* common, sbyte* text)
    {
        string_delete((sbyte**)((nint)common + 20));
        strasgn((sbyte**)((nint)common + 20), text);
    }

    internal static void CommonSetModuleName(MOL.Module_Common* common, sbyte* text)
    {
        string_delete((sbyte**)((nint)common + 24));
        strasgn((sbyte**)((nint)common + 24), text);
    }

    /// <summary>
    /// The hardware version is a full word at 28. The FPGA and boot fields after it are shorts
    /// packed two bytes apart, from 32 to 46.
    /// </summary>
    internal static void CommonSetHardwareVersion(MOL.Module_Common* common, uint value) { *(int*)((nint)common + 28) = (int)value; }
    internal static void CommonSetFpgaVersion(MOL.Module_Common* common, short value) { *(short*)((nint)common + 32) = value; }
    internal static void CommonSetFpgaCrc(MOL.Module_Common* common, short value) { *(short*)((nint)common + 34) = value; }
    internal static void CommonSetFpgaDigest(MOL.Module_Common* common, short value) { *(short*)((nint)common + 36) = value; }
    internal static void CommonSetFpgaSerialNo(MOL.Module_Common* common, short value) { *(short*)((nint)common + 38) = value; }
    internal static void CommonSetBootCrc(MOL.Module_Common* common, short value) { *(short*)((nint)common + 40) = value; }
    internal static void CommonSetBootDigest(MOL.Module_Common* common, short value) { *(short*)((nint)common + 42) = value; }
    internal static void CommonSetBootSerialNo(MOL.Module_Common* common, short value) { *(short*)((nint)common + 44) = value; }
    internal static void CommonSetRevisionNumber(MOL.Module_Common* common, short value) { *(short*)((nint)common + 46) = value; }

    /// <summary>
    /// Two bytes, low byte first: {0x34, 0x12} gives 0x1234. Only 16 bits are ever set.
    /// </summary>
    internal static void CommonSetReadPartAddress(MOL.Module_Common* common, byte* value)
    {
        *(int*)((nint)common + 48) = (value[0] & 255) + ((value[1] & 255) << 8);
    }

    internal static void CommonSetPowerOn(MOL.Module_Common* common, uint value) { *(int*)((nint)common + 60) = (int)value; }
    internal static sbyte* CommonGetKernelVersion(MOL.Module_Common* common) { return *(sbyte**)((nint)common + 12); }
    internal static sbyte* CommonGetLibraryVersion(MOL.Module_Common* common) { return *(sbyte**)((nint)common + 16); }
    internal static sbyte* CommonGetSerialNumber(MOL.Module_Common* common) { return *(sbyte**)((nint)common + 20); }
    internal static uint CommonGetHardwareVersion(MOL.Module_Common* common) { return (uint)*(int*)((nint)common + 28); }
    internal static short CommonGetFpgaVersion(MOL.Module_Common* common) { return *(short*)((nint)common + 32); }
    internal static short CommonGetFpgaCrc(MOL.Module_Common* common) { return *(short*)((nint)common + 34); }
    internal static short CommonGetFpgaDigest(MOL.Module_Common* common) { return *(short*)((nint)common + 36); }
    internal static short CommonGetFpgaSerialNo(MOL.Module_Common* common) { return *(short*)((nint)common + 38); }
    internal static short CommonGetBootCrc(MOL.Module_Common* common) { return *(short*)((nint)common + 40); }
    internal static short CommonGetBootDigest(MOL.Module_Common* common) { return *(short*)((nint)common + 42); }
    internal static short CommonGetBootSerialNo(MOL.Module_Common* common) { return *(short*)((nint)common + 44); }
    internal static short CommonGetRevisionNumber(MOL.Module_Common* common) { return *(short*)((nint)common + 46); }
    internal static uint CommonGetReadPartAddress(MOL.Module_Common* common) { return (uint)*(int*)((nint)common + 48); }
    internal static uint CommonGetPowerOn(MOL.Module_Common* common) { return (uint)*(int*)((nint)common + 60); }

    internal static void CommonApplySampling(MOL.Module_Common* common)
    {
        // Uses the stored rate at 104 and the mode at 96.
        CommonApplySampling(common, *(double*)((nint)common + 104), *(int*)((nint)common + 96));
    }

    internal static void CommonApplySamplingRate(MOL.Module_Common* common)
    {
        // The rate code is the rate divided by 1e8, truncated, keeping the low 8 bits. So 2.5e9
        // gives 25, and 3e10 gives 300 & 255 = 44.
        CommonApplySamplingRate(common, (byte)((uint)(*(double*)((nint)common + 104) / 1e+08) & 255u));
    }

    internal static void CommonApplySampling(MOL.Module_Common* common, double rate, int mode)
    {
        // Through the USBX at offset 0: the mode goes to word 0x12, the rate code to word 0x11.
        UsbxWrite(*(USB.USBX**)common, 18u, (uint)mode);
        CommonApplySamplingRate(common, (byte)((uint)(rate / 1e+08) & 255u));
    }

    internal static void CommonApplySamplingRate(MOL.Module_Common* common, byte code) { UsbxWrite(*(USB.USBX**)common, 17u, code); }

    // FPGA registers
    internal static void FpgaSetCache(MOL.Module_FPGA* fpga, byte index, byte value) { *(byte*)((nint)fpga + 16 + index) = value; }
    /// <summary>
    /// Register values are cached one byte each from offset 16. The index is a byte, so up to 256
    /// registers can be addressed.
    /// </summary>
    internal static byte FpgaGetCache(MOL.Module_FPGA* fpga, byte index) { return *(byte*)((nint)fpga + 16 + index); }
    internal static void FpgaUpdate(MOL.Module_FPGA* fpga) { }
    /// <summary>
    /// Reads only the cache and never the device. A value changed by the device shows up here only
    /// after FpgaReadLive. The bit setters below read, modify and write through this cache.
    /// </summary>
    internal static byte FpgaReadRegister(MOL.Module_FPGA* fpga, byte index) { return FpgaGetCache(fpga, index); }

    internal static void FpgaWriteRegister(MOL.Module_FPGA* fpga, byte index, byte value)
    {
        // Register n is device word n, reached through the USBX at offset 0.
        FpgaSetCache(fpga, index, value);
        // The cache is updated before the device write, and it keeps the new value even when a
        // closed device skips the write.
        UsbxWrite(*(USB.USBX**)fpga, index, value);
    }

    internal static byte FpgaReadLive(MOL.Module_FPGA* fpga, byte index)
    {
        uint value = 0u;
        // value starts at 0, so a closed device returns 0 and also leaves 0 in the cache.
        UsbxRead(*(USB.USBX**)fpga, index, &value, 1);
        FpgaSetCache(fpga, index, (byte)value);
        return (byte)value;
    }

    internal static void FpgaSetOutputEnable(MOL.Module_FPGA* fpga, [MarshalAs(UnmanagedType.U1)] bool enable)
    {
        // Bit 1 of register 17 is the output enable. 253 is ~2, so clearing touches no other bit.
        byte value = FpgaReadRegister(fpga, 17);
        value = (byte)(enable ? value | 2 : value & 253);
        FpgaWriteRegister(fpga, 17, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool FpgaGetOutputEnable(MOL.Module_FPGA* fpga)
    {
        return (FpgaReadRegister(fpga, 17) & 2) != 0;
    }

    internal static void FpgaSetDelay(MOL.Module_FPGA* fpga, double delay)
    {
        // The delay times the rate at offset 8 is truncated to whole ticks and sent low byte first
        // to registers 39 to 42. Example: rate 1e8 and delay 1e-6 give 100 ticks, so register 39
        // gets 100 and registers 40 to 42 get 0.
        uint ticks = (uint)(delay * *(double*)((nint)fpga + 8));
        FpgaWriteRegister(fpga, 39, (byte)(ticks & 255u));
        ticks >>= 8;
        FpgaWriteRegister(fpga, 40, (byte)(ticks & 255u));
        ticks >>= 8;
        FpgaWriteRegister(fpga, 41, (byte)(ticks & 255u));
        ticks >>= 8;
        FpgaWriteRegister(fpga, 42, (byte)(ticks & 255u));
    }

    internal static double FpgaGetDelay(MOL.Module_FPGA* fpga)
    {
        uint ticks = FpgaReadRegister(fpga, 39) & 255u;
        ticks |= (FpgaReadRegister(fpga, 40) & 255u) << 8;
        ticks |= (FpgaReadRegister(fpga, 41) & 255u) << 16;
        ticks |= (FpgaReadRegister(fpga, 42) & 255u) << 24;
        // Rebuilt from the cached bytes, so it returns the last value set, rounded down to a whole
        // tick: 100 ticks at a rate of 1e8 give back 1e-6.
        return ticks / *(double*)((nint)fpga + 8);
    }

    internal static void FpgaSetTriggerEnable(MOL.Module_FPGA* fpga, [MarshalAs(UnmanagedType.U1)] bool enable)
    {
        byte value = FpgaReadRegister(fpga, 17);
        // Bit 2 of register 17 is the trigger enable. 251 is ~4.
        value = (byte)(enable ? value | 4 : value & 251);
        FpgaWriteRegister(fpga, 17, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool FpgaGetTriggerEnable(MOL.Module_FPGA* fpga)
    {
        return (FpgaReadRegister(fpga, 17) & 4) != 0;
    }

    internal static void FpgaSetChannelEnable(MOL.Module_FPGA* fpga, short channel, [MarshalAs(UnmanagedType.U1)] bool enable)
    {
        byte value = FpgaReadRegister(fpga, 34);
        // Clears the channel's bit, then sets it from enable; channel 3 is bit 3 of register 34.
        // Only channels 0 to 7 fall inside the byte written.
        value = (byte)((value & ~(1 << channel)) | ((enable ? 1 : 0) << channel));
        FpgaWriteRegister(fpga, 34, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool FpgaGetChannelEnable(MOL.Module_FPGA* fpga, short channel)
    {
        return (FpgaReadRegister(fpga, 34) & 1 << channel) != 0;
    }

    internal static void FpgaSetExternalClock(MOL.Module_FPGA* fpga, [MarshalAs(UnmanagedType.U1)] bool enable)
    {
        // Bit 2 of register 10 selects the external clock. 251 clears it before it is set again
        // when wanted.
        byte value = (byte)(FpgaReadRegister(fpga, 10) & 251);
        if (enable) {
            value = (byte)(value | 4);
        }
        FpgaWriteRegister(fpga, 10, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool FpgaGetExternalClock(MOL.Module_FPGA* fpga)
    {
        return (FpgaReadRegister(fpga, 10) & 4) != 0;
    }

    internal static void FpgaReset(MOL.Module_FPGA* fpga)
    {
        byte value = FpgaReadRegister(fpga, 10);
        // Pulses bit 7 of register 10, set and then cleared, with the other bits as cached. 127
        // clears only bit 7.
        FpgaWriteRegister(fpga, 10, (byte)(value | 128));
        FpgaWriteRegister(fpga, 10, (byte)(value & 127));
    }

    internal static void FpgaSync(MOL.Module_FPGA* fpga)
    {
        // Pulses bit 2 of register 1 high, then low. 251 clears just that bit.
        byte value = (byte)(FpgaReadRegister(fpga, 1) | 4);
        FpgaWriteRegister(fpga, 1, value);
        value = (byte)(value & 251);
        FpgaWriteRegister(fpga, 1, value);
    }

    internal static void FpgaSetClockMode(MOL.Module_FPGA* fpga, byte mode)
    {
        byte value = FpgaReadRegister(fpga, 1);
        // 207 is 0xCF, which clears bits 4 and 5, and mode & 3 goes there. Mode 2 makes those bits
        // 10, and mode 6 acts as 2.
        value = (byte)((value & 207) | (mode & 3) << 4);
        FpgaWriteRegister(fpga, 1, value);
    }

    internal static void FpgaSetGain(MOL.Module_FPGA* fpga, byte gain)
    {
        byte value = FpgaReadRegister(fpga, 2);
        // The low three bits hold the gain, so a gain of 9 acts as 1.
        value = (byte)((value & 248) | gain & 7);
        FpgaWriteRegister(fpga, 2, value);
    }

    /// <summary>
    /// Status register 6 is read from the device each time, and the cache is updated with it.
    /// </summary>
    internal static uint FpgaGetStatus(MOL.Module_FPGA* fpga) { return FpgaReadLive(fpga, 6); }

    internal static void FpgaReadId(MOL.Module_FPGA* fpga, byte* id)
    {
        // The low three bits of register 1 pick which of eight ID bytes register 59 shows. 248
        // clears them, and the loop steps through 0 to 7, leaving 7 selected afterwards. id must
        // have room for 8 bytes.
        byte select = (byte)(FpgaReadRegister(fpga, 1) & 248);
        for (int i = 0; i < 8; i++) {
            FpgaWriteRegister(fpga, 1, select);
            id[i] = FpgaReadLive(fpga, 59);
            select = (byte)(select + 1);
        }
    }

    internal static uint ScaleToDac(int value)
    {
        // Maps 0 to 32 onto 0 to 4095 with truncation: 16 gives 2047 (from 2047.5) and 32 gives
        // 4095.
        return (uint)(value / 32d * 4095d);
    }

    // Log file
    internal static void LogMute(MY_LOG* log) { *(int*)((nint)log + 12) |= 1; }
    /// <summary>
    /// Bit 0 of the flags at 12 is the mute flag. -2 clears only that bit.
    /// </summary>
    internal static void LogUnmute(MY_LOG* log) { *(int*)((nint)log + 12) &= -2; }

    internal static void LogRestart(MY_LOG* log)
    {
        // Only an open log is reopened, and since LogOpen appends, earlier content stays. A closed
        // log stays closed until the next print opens it.
        _iobuf* stream = *(_iobuf**)((nint)log + 16);
        if (stream != null) {
            fclose(stream);
            LogOpen(log);
        }
    }

    internal static void LogOpen(MY_LOG* log, sbyte* fileName)
    {
        // The name is replaced before opening, so the new file is the one opened.
        LogSetFileName(log, fileName);
        LogOpen(log);
    }

    internal static void LogSetFileName(MY_LOG* log, sbyte* fileName)
    {
        // The file name is kept at offset 24.
        string_delete((sbyte**)((nint)log + 24));
        strasgn((sbyte**)((nint)log + 24), fileName);
    }

    /// <summary>
    /// If fopen fails the stream stays null, and the next LogPrint tries to open the file again.
    /// </summary>
    internal static void LogOpen(MY_LOG* log)
    {
        // The file is opened for appending.
        fixed (byte* mode = "a\0"u8) {
            *(_iobuf**)((nint)log + 16) = fopen(*(sbyte**)((nint)log + 24), (sbyte*)mode);
        }
    }

    internal static void LogDestroy(MY_LOG* log)
    {
        if (log != null) {
            // The stream is closed before its name is freed.
            LogClose(log);
            string_delete((sbyte**)((nint)log + 24));
        }
    }

    internal static void LogClose(MY_LOG* log)
    {
        _iobuf* stream = *(_iobuf**)((nint)log + 16);
        // Closing a log that is already closed does nothing, since the stream is checked for null.
        if (stream != null) {
            fclose(stream);
            *(int*)((nint)log + 16) = 0;
        }
    }

    internal static void LogPush(MY_LOG* log, sbyte* name)
    {
        // The name stack is an array of string pointers at offset 4, with its depth at 8. Pushes
        // beyond 255 entries are dropped, as are pushes while muted; LogPop checks the same mute
        // flag. The array needs room for 255 pointers.
        if ((*(int*)((nint)log + 12) & 1) == 0 && *(int*)((nint)log + 8) < 255) {
            strasgn(*(sbyte***)((nint)log + 4) + *(int*)((nint)log + 8), name);
            *(int*)((nint)log + 8) += 1;
        }
    }

    internal static void LogPop(MY_LOG* log)
    {
        if ((*(int*)((nint)log + 12) & 1) == 0 && *(int*)((nint)log + 8) != 0) {
            // Frees the top entry, at index depth - 1, then lowers the depth. Popping an empty
            // stack does nothing.
            string_delete(*(sbyte***)((nint)log + 4) + *(int*)((nint)log + 8) - 1);
            *(int*)((nint)log + 8) -= 1;
        }
    }

    internal static void LogPrint(MY_LOG* log, uint value, sbyte* format)
    {
        // A muted log returns before any file is opened, so muting before the first print means
        // the file is never created.
        if ((*(int*)((nint)log + 12) & 1) != 0) {
            return;
        }
        // The file is opened on first use with the name at offset 24.
        if (*(_iobuf**)((nint)log + 16) == null) {
            LogOpen(log);
        }
        fprintf(*(_iobuf**)((nint)log + 16), format, value);
        // Flushing after every write keeps the file current even if the process ends without
        // closing it.
        fflush(*(_iobuf**)((nint)log + 16));
    }

    /// <summary>
    /// Same steps as the unsigned form; the format needs one signed integer conversion.
    /// </summary>
    internal static void LogPrint(MY_LOG* log, int value, sbyte* format)
    {
        if ((*(int*)((nint)log + 12) & 1) != 0) {
            return;
        }
        if (*(_iobuf**)((nint)log + 16) == null) {
            LogOpen(log);
        }
        fprintf(*(_iobuf**)((nint)log + 16), format, value);
        fflush(*(_iobuf**)((nint)log + 16));
    }

    internal static void LogPrint(MY_LOG* log, sbyte* value, sbyte* format)
    {
        if ((*(int*)((nint)log + 12) & 1) != 0) {
            return;
        }
        if (*(_iobuf**)((nint)log + 16) == null) {
            LogOpen(log);
        }
        fprintf(*(_iobuf**)((nint)log + 16), format, value);
        fflush(*(_iobuf**)((nint)log + 16));
    }

    internal static void LogPrint(MY_LOG* log, double value, sbyte* format)
    {
        if ((*(int*)((nint)log + 12) & 1) != 0) {
            return;
        }
        if (*(_iobuf**)((nint)log + 16) == null) {
            LogOpen(log);
        }
        fprintf(*(_iobuf**)((nint)log + 16), format, value);
        fflush(*(_iobuf**)((nint)log + 16));
    }

    /// <summary>
    /// true prints as 1 and false as 0, through the int form.
    /// </summary>
    internal static void LogPrint(MY_LOG* log, [MarshalAs(UnmanagedType.U1)] bool value, sbyte* format) { LogPrint(log, value ? 1 : 0, format); }

    internal static void LogPrint(MY_LOG* log, sbyte* text)
    {
        // Printing through %s keeps any % inside text from being taken as a conversion.
        fixed (byte* format = "%s\0"u8) {
            LogPrint(log, text, (sbyte*)format);
        }
    }

    /// <summary>
    /// These forms use the log's current stream. Unlike LogPrint, they neither open the file nor
    /// check the mute flag.
    /// </summary>
    internal static void LogDump(MY_LOG* log, sbyte* data, uint length) { LogDump(log, *(_iobuf**)((nint)log + 16), (byte*)data, length); }
    internal static void LogDump(MY_LOG* log, byte* data, uint length) { LogDump(log, *(_iobuf**)((nint)log + 16), data, length); }
    internal static void LogDump(MY_LOG* log, _iobuf* stream, sbyte* data, uint length) { LogDump(log, stream, (byte*)data, length); }
    internal static void LogDump(MY_LOG* log, uint* data, uint length) { LogDump(log, *(_iobuf**)((nint)log + 16), data, length); }

    internal static void LogDump(MY_LOG* log, _iobuf* stream, byte* data, uint length)
    {
        // One hex value a line.
        fixed (byte* format = "%02X\n\0"u8) {
            for (uint i = 0u; i < length; i++) {
                fprintf(stream, (sbyte*)format, (uint)data[i]);
            }
        }
    }

    internal static void LogDump(MY_LOG* log, _iobuf* stream, uint* data, uint length)
    {
        // Eight hex digits a line, so 4096 gives 00001000.
        fixed (byte* format = "%08X\n\0"u8) {
            for (uint i = 0u; i < length; i++) {
                fprintf(stream, (sbyte*)format, data[i]);
            }
        }
    }

    // SRAM port
    internal static void SramPortOpen(MOL.SRAM_PORT* port, uint ram_number)
    {
        *(int*)((nint)port + 8) = 0;
        SramPortSelect(port, ram_number);
        *(int*)((nint)port + 4) = 1023;
        // The buffer holds 1023 bytes, the packet size of UsbxWrite's default form, and the cursor
        // at offset 12 starts 3 bytes in. The buffer comes from malloc and SramPortClose frees it.
        byte* buffer = (byte*)AllocateBuffer((uint)*(int*)((nint)port + 4));
        *(byte**)((nint)port + 16) = buffer;
        *(byte**)((nint)port + 12) = *(byte**)((nint)port + 16) + 3;
        *(int*)((nint)port + 20) = 0;
    }

    /// <summary>
    /// Changing the RAM also resets the counters at offsets 8 and 20.
    /// </summary>
    internal static void SramPortSelect(MOL.SRAM_PORT* port, uint ramNumber)
    {
        *(int*)((nint)port + 24) = (int)ramNumber;
        *(int*)((nint)port + 8) = 0;
        *(int*)((nint)port + 20) = 0;
    }

    internal static byte SramPortGetSelectBits(MOL.SRAM_PORT* port)
    {
        int ram = *(int*)((nint)port + 24);
        // RAM bits 0 and 1 go to bits 6 and 7, and from RAM 4 up, RAM bits 2 and 3 go to bits 4
        // and 5. Example: RAM 5 gives 64 | 16 = 80, and RAM 2 gives 128.
        byte bits = (byte)((ram & 3) << 6);
        if ((uint)ram >= 4u) {
            bits = (byte)(bits | (ram & 12) << 2);
        }
        return bits;
    }

    internal static void SramPortClose(MOL.SRAM_PORT* port)
    {
        void* buffer = *(void**)((nint)port + 16);
        // Frees the buffer and zeroes every field, so a second close frees nothing.
        if (buffer != null) {
            delete(buffer);
        }
        *(int*)((nint)port + 20) = 0;
        *(int*)((nint)port + 8) = 0;
        *(int*)((nint)port + 4) = 0;
        *(int*)((nint)port + 16) = 0;
        *(int*)((nint)port + 12) = 0;
        *(int*)((nint)port + 24) = 0;
    }

    // Sequencer signature
    internal static MOL.SIGNATURE* SignatureConstruct(MOL.SIGNATURE* signature)
    {
        *(short*)((nint)signature + 14) = 1000;
        *(sbyte*)((nint)signature + 16) = 43;
        *(sbyte*)((nint)signature + 17) = 58;
        *(sbyte*)((nint)signature + 18) = 1;
        *(sbyte*)((nint)signature + 19) = 0;
        *(sbyte*)((nint)signature + 4) = 0;
        *(sbyte*)((nint)signature + 20) = 8;
        *(sbyte*)signature = 0;
        *(sbyte*)((nint)signature + 1) = 0;
        *(sbyte*)((nint)signature + 2) = 0;
        *(sbyte*)((nint)signature + 3) = 0;
        // Flag bytes 5 to 12 start cleared, like bytes 0 to 4 above. The metadata pointer at 32
        // and the word at 36 start at 0, so SignatureClear can run at once.
        for (int i = 0; i < 8; i++) {
            *(sbyte*)((nint)signature + 5 + i) = 0;
        }
        *(int*)((nint)signature + 32) = 0;
        *(int*)((nint)signature + 36) = 0;
        return signature;
    }

    internal static void SignatureClear(MOL.SIGNATURE* signature)
    {
        // The metadata block at 32 is freed and the pointer cleared, so a second clear frees
        // nothing.
        void* meta = *(void**)((nint)signature + 32);
        if (meta != null) {
            delete(meta);
        }
        *(int*)((nint)signature + 32) = 0;
        *(int*)((nint)signature + 36) = 0;
    }

    internal static void SignatureDecode(MOL.SIGNATURE* signature)
    {
        byte* s = (byte*)signature;
        // Counting from bit 0, the word at 24 holds 2 bits for byte 19, 1 bit for byte 18, 8 bits
        // for byte 17, 8 bits for byte 16, and its top 13 bits for the short at 14. Example:
        // 528414 gives 2, 1, 3, 2 and 1.
        uint word = (uint)*(int*)(s + 24);
        s[19] = (byte)(word & 3u);
        word >>= 2;
        s[18] = (byte)((word & 1u) != 0u ? 1 : 0);
        word >>= 1;
        s[17] = (byte)(word & 255u);
        word >>= 8;
        s[16] = (byte)(word & 255u);
        word >>= 8;
        *(short*)(s + 14) = (short)word;

        // Bits 0 to 2 of the flags word at 28 each set a pair of bytes (0 and 5, 1 and 6, 2 and
        // 7). Bits 3 and 4 set bytes 3 and 4, bits 5 to 10 give byte 20, and bits 11 to 15 set
        // bytes 8 to 12.
        uint flags = (uint)*(int*)(s + 28);
        s[3] = 0;
        s[2] = 0;
        s[1] = 0;
        s[0] = 0;
        // Every flag byte is cleared first, so a bit that is off leaves 0 rather than a stale 1.
        for (int i = 0; i < 8; i++) {
            s[5 + i] = 0;
        }
        if ((flags & 1u) != 0u) {
            s[0] = 1;
            s[5] = 1;
        }
        if ((flags & 2u) != 0u) {
            s[1] = 1;
            s[6] = 1;
        }
        if ((flags & 4u) != 0u) {
            s[2] = 1;
            s[7] = 1;
        }
        if ((flags & 8u) != 0u) {
            s[3] = 1;
        }
        s[4] = (byte)((flags & 16u) != 0u ? 1 : 0);
        s[20] = (byte)(flags >> 5 & 63u);
        *(bool*)(s + 8) = (flags & 2048u) != 0u;
        *(bool*)(s + 9) = (flags & 4096u) != 0u;
        *(bool*)(s + 10) = (flags & 8192u) != 0u;
        *(bool*)(s + 11) = (flags & 16384u) != 0u;
        *(bool*)(s + 12) = (flags & 32768u) != 0u;
    }

    internal static void SignatureEncode(MOL.SIGNATURE* signature)
    {
        byte* s = (byte*)signature;
        // The reverse of SignatureDecode: the short at 14 is cut to 13 bits and placed from bit
        // 19. Example: bytes 14, 16, 17, 18 and 19 holding 1, 2, 3, 1 and 2 give 524288 + 4096 +
        // 24 + 4 + 2 = 528414.
        int* word = (int*)(s + 24);
        *word = (*(ushort*)(s + 14) & 8191) << 19 | (s[16] & 255) << 11 | (s[17] & 255) << 3;
        if (s[18] != 0) {
            *word |= 4;
        }
        *word |= s[19] & 3;

        int* flags = (int*)(s + 28);
        *flags = 0;
        // A flag bit is set when either byte of its pair is nonzero, so a decode followed by an
        // encode gives back bits 0 to 15 of the flags word. Higher bits are not kept.
        if (s[0] != 0 || s[5] != 0) {
            *flags |= 1;
        }
        if (s[1] != 0 || s[6] != 0) {
            *flags |= 2;
        }
        if (s[2] != 0 || s[7] != 0) {
            *flags |= 4;
        }
        if (s[3] != 0) {
            *flags |= 8;
        }
        if (s[4] != 0) {
            *flags |= 16;
        }
        *flags |= (s[20] & 63) << 5;
        if (s[8] != 0) {
            *flags |= 2048;
        }
        if (s[9] != 0) {
            *flags |= 4096;
        }
        if (s[10] != 0) {
            *flags |= 8192;
        }
        if (s[11] != 0) {
            *flags |= 16384;
        }
        if (s[12] != 0) {
            *flags |= 32768;
        }
    }

    internal static void SignatureFromBytes(MOL.SIGNATURE* signature, byte* data)
    {
        byte* s = (byte*)signature;
        // Reads the eight-byte form. data[2] holds byte 19 in bits 0 and 1, byte 18 in bit 2, byte
        // 4 in bit 3 and byte 3 in bit 4, the reverse of their order in the flags word. Bit i of
        // data[4] sets byte 5 + i. Byte 14, bytes 0 to 2 and the packed words at 24 and 28 are not
        // touched.
        s[16] = data[0];
        s[17] = data[1];
        byte options = data[2];
        s[19] = (byte)(options & 3);
        *(bool*)(s + 18) = (options & 4) != 0;
        *(bool*)(s + 4) = (options & 8) != 0;
        *(bool*)(s + 3) = (options & 16) != 0;
        s[20] = data[3];
        options = data[4];
        for (int i = 0; i < 8; i++) {
            *(bool*)(s + 5 + i) = (options & 1 << i) != 0;
        }
    }

    internal static void SignatureToBytes(MOL.SIGNATURE* signature, byte* data)
    {
        byte* s = (byte*)signature;
        // All eight bytes are written, with 5 to 7 set to 0, so data needs room for 8. Byte 19 is
        // copied whole into data[2], so a value above 3 spills into its higher bits.
        data[0] = s[16];
        data[1] = s[17];
        data[2] = s[19];
        if (s[18] != 0) {
            data[2] = (byte)(data[2] | 4);
        }
        if (s[4] != 0) {
            data[2] = (byte)(data[2] | 8);
        }
        if (s[3] != 0) {
            data[2] = (byte)(data[2] | 16);
        }
        data[3] = s[20];
        data[4] = 0;
        for (int i = 0; i < 8; i++) {
            if (s[5 + i] != 0) {
                data[4] = (byte)(data[4] | 1 << i);
            }
        }
        data[5] = 0;
        data[6] = 0;
        data[7] = 0;
    }

    internal static void SignatureManagerReset(MOL.SIGNATURE_MANAGER* manager)
    {
        // Deletes and frees the signature at 420 along with its metadata, then clears that
        // pointer, the word at 504 and the end flag at 20.
        MOL.SIGNATURE* signature = *(MOL.SIGNATURE**)((nint)manager + 420);
        if (signature != null) {
            SignatureDelete(signature, 1u);
        }
        *(int*)((nint)manager + 420) = 0;
        *(int*)((nint)manager + 504) = 0;
        *(sbyte*)((nint)manager + 20) = 0;
    }

    internal static void* SignatureDelete(MOL.SIGNATURE* signature, uint flags)
    {
        SignatureClear(signature);
        if ((flags & 1u) != 0u) {
            delete(signature);
        }
        return signature;
    }

    /// <summary>
    /// This overload always frees the signature along with its metadata.
    /// </summary>
    internal static void dll_delete(MOL.SIGNATURE* signature) { SignatureDelete(signature, 1u); }
    internal static void SignatureManagerDestroy(MOL.SIGNATURE_MANAGER* manager) { SignatureManagerReset(manager); }

    internal static void SignatureManagerSetEndFlag(MOL.SIGNATURE_MANAGER* manager, [MarshalAs(UnmanagedType.U1)] bool end)
    {
        *(bool*)((nint)manager + 20) = end;
    }

    // Synthesizer
    internal static void SynClrRelease(MOL.SYN.SYN_CLR* clr) { Syn100SetReset((MOL.SYN.SYN_100*)clr, false); }
    /// <summary>
    /// The SYN_100 start, stop and reset calls do nothing and its status is always 0. The device is
    /// driven only through the line and word writes below.
    /// </summary>
    internal static void Syn100Start(MOL.SYN.SYN_100* syn, uint value) { }
    internal static void Syn100Start(MOL.SYN.SYN_100* syn, uint value, uint option) { }
    internal static void Syn100Stop(MOL.SYN.SYN_100* syn, uint value, uint option) { }
    internal static void Syn100Stop(MOL.SYN.SYN_100* syn) { }
    internal static void Syn100Start(MOL.SYN.SYN_100* syn) { }
    internal static void Syn100Reset(MOL.SYN.SYN_100* syn) { }
    internal static uint Syn100GetStatus(MOL.SYN.SYN_100* syn, uint value) { return 0u; }

    internal static void Syn100SetClock(MOL.SYN.SYN_100* syn, uint value)
    {
        // The clock word is written first and then taken in by the full Syn100Apply sequence.
        Syn100WriteClock(syn, value);
        Syn100Apply(syn);
    }

    internal static void Syn100Apply(MOL.SYN.SYN_100* syn)
    {
        // Each step is a pulse, set then cleared: reset, strobe, load, strobe. Every pulse costs
        // two USB writes, because Syn100SetLine resends the whole line word.
        Syn100SetReset(syn, true);
        Syn100SetReset(syn, false);
        Syn100SetStrobe(syn, true);
        Syn100SetStrobe(syn, false);
        Syn100SetLoad(syn, true);
        Syn100SetLoad(syn, false);
        Syn100SetStrobe(syn, true);
        Syn100SetStrobe(syn, false);
    }

    internal static void Syn100SetSource(MOL.SYN.SYN_100* syn, uint value)
    {
        Syn100SetReset(syn, true);
        Syn100SetReset(syn, false);
        Syn100SetStrobe(syn, true);
        Syn100SetStrobe(syn, false);
        // The source word goes out between the first strobe and the load, whereas clock and
        // divider are written before the reset.
        Syn100WriteSource(syn, value);
        Syn100SetLoad(syn, true);
        Syn100SetLoad(syn, false);
        Syn100SetStrobe(syn, true);
        Syn100SetStrobe(syn, false);
    }

    internal static void Syn100SetDivider(MOL.SYN.SYN_100* syn, uint value)
    {
        Syn100WriteDivider(syn, value);
        Syn100Apply(syn);
    }

    internal static void Syn100SetPhase(MOL.SYN.SYN_100* syn, uint value)
    {
        Syn100SetReset(syn, true);
        Syn100SetReset(syn, false);
        Syn100SetStrobe(syn, true);
        Syn100SetStrobe(syn, false);
        // The phase sequence ends with the load pulse and has no closing strobe.
        Syn100WritePhase(syn, value);
        Syn100SetLoad(syn, true);
        Syn100SetLoad(syn, false);
    }

    internal static void Syn100SetLine(MOL.SYN.SYN_100* syn, uint line, [MarshalAs(UnmanagedType.U1)] bool on)
    {
        // The line word at the register base (offset 8) is written from the shadow at offset 12:
        // bit 0 reset, bit 1 strobe, bit 2 load.
        set_bit((uint*)((nint)syn + 12), line, on ? 1u : 0u);
        // Example: with base 32 and shadow 0, a reset pulse sends (32, 1) and then (32, 0). Lines
        // other than the one named keep their shadowed state.
        UsbxWrite(*(USB.USBX**)syn, *(uint*)((nint)syn + 8), *(uint*)((nint)syn + 12));
    }

    internal static void Syn100SetReset(MOL.SYN.SYN_100* syn, [MarshalAs(UnmanagedType.U1)] bool on) { Syn100SetLine(syn, 0u, on); }
    internal static void Syn100SetStrobe(MOL.SYN.SYN_100* syn, [MarshalAs(UnmanagedType.U1)] bool on) { Syn100SetLine(syn, 1u, on); }
    internal static void Syn100SetLoad(MOL.SYN.SYN_100* syn, [MarshalAs(UnmanagedType.U1)] bool on) { Syn100SetLine(syn, 2u, on); }
    /// <summary>
    /// The clock, source, divider and phase are the words 1 to 4 above the register base.
    /// </summary>
    internal static void Syn100WriteClock(MOL.SYN.SYN_100* syn, uint value) { UsbxWrite(*(USB.USBX**)syn, *(uint*)((nint)syn + 8) + 1u, value); }
    /// <summary>
    /// Example: with base 0x28, the source goes to word 0x2A and the phase to word 0x2C.
    /// </summary>
    internal static void Syn100WriteSource(MOL.SYN.SYN_100* syn, uint value) { UsbxWrite(*(USB.USBX**)syn, *(uint*)((nint)syn + 8) + 2u, value); }
    internal static void Syn100WriteDivider(MOL.SYN.SYN_100* syn, uint value) { UsbxWrite(*(USB.USBX**)syn, *(uint*)((nint)syn + 8) + 3u, value); }
    internal static void Syn100WritePhase(MOL.SYN.SYN_100* syn, uint value) { UsbxWrite(*(USB.USBX**)syn, *(uint*)((nint)syn + 8) + 4u, value); }

    internal static MOL.SYN.SYN_CLR* SynClrConstruct(MOL.SYN.SYN_CLR* clr)
    {
        // Channel A (offset 0) has its registers from word 0x20, channel B (offset 16) from word
        // 0x28; both reach the device through A's USBX.
        *(uint*)((nint)clr + 8) = 32u;
        *(uint*)((nint)clr + 24) = 40u;
        *(void**)((nint)clr + 16) = *(void**)clr;
        // Channel B takes a copy of A's USBX pointer here, so offset 0 must be set before
        // construction; changing it later leaves B on the old pointer.
        return clr;
    }

    internal static void reset_clock(MOL.SYN.SYN_CLR* syn, [MarshalAs(UnmanagedType.U1)] bool on)
    {
        Syn100SetReset((MOL.SYN.SYN_100*)syn, on);
        // Both channels get the same state, A first.
        Syn100SetReset((MOL.SYN.SYN_100*)((nint)syn + 16), on);
    }

    internal static void SYN_reset_internal(MOL.SYN.SYN_CLR* syn, [MarshalAs(UnmanagedType.U1)] bool on)
    {
        // Bit 0 of the module control word 0x10, kept in the shadow at offset 32.
        set_bit((uint*)((nint)syn + 32), 0u, on ? 1u : 0u);
        // Channel resets go to each channel's line word; this call changes only the module-wide
        // word and leaves both line words as they are.
        UsbxWrite(*(USB.USBX**)syn, 16u, *(uint*)((nint)syn + 32));
    }

    internal static void SYN_init(MOL.SYN.SYN_CLR* syn, [MarshalAs(UnmanagedType.U1)] bool external)
    {
        // Both channels get the same source, 1 for external and 0 otherwise, each through the full
        // Syn100SetSource sequence.
        Syn100SetSource((MOL.SYN.SYN_100*)syn, external ? 1u : 0u);
        Syn100SetSource((MOL.SYN.SYN_100*)((nint)syn + 16), external ? 1u : 0u);
    }

    /// <summary>
    /// Codes are written raw, with no scaling or range check.
    /// </summary>
    internal static void SYN_set_frequency_cha(MOL.SYN.SYN_CLR* syn, uint code) { Syn100SetClock((MOL.SYN.SYN_100*)syn, code); }
    internal static void SYN_set_frequency_chb(MOL.SYN.SYN_CLR* syn, uint code) { Syn100SetClock((MOL.SYN.SYN_100*)((nint)syn + 16), code); }
    internal static void SYN_set_phase_cha(MOL.SYN.SYN_CLR* syn, uint code) { Syn100SetPhase((MOL.SYN.SYN_100*)syn, code); }
    internal static void SYN_set_phase_chb(MOL.SYN.SYN_CLR* syn, uint code) { Syn100SetPhase((MOL.SYN.SYN_100*)((nint)syn + 16), code); }

    // USB interface board
    internal static USB.PORT_IO* PortIoConstruct(USB.PORT_IO* port)
    {
        *(int*)port = 255;
        *(int*)((nint)port + 4) = 0;
        // The first word starts at 255, all eight low bits set, and the second at 0.
        return port;
    }

    internal static void Uidc2Destroy(USB.UIDC2* uidc) { }
    /// <summary>
    /// The cast reads straight into the packet, so the UIDC2 must begin with its USBX.
    /// </summary>
    internal static void Uidc2ReadPacket(USB.UIDC2* uidc, byte* data) { UsbxReadPacket((USB.USBX*)uidc, data); }

    internal static void Uidc2SetPortBit(USB.UIDC2* uidc, uint port, uint bitIndex, uint value)
    {
        // Port i keeps two words from offset 492, eight bytes apart: the port value, and at +4 its
        // use mask. Only the shadow changes here; nothing is sent to the device.
        set_bit((uint*)((nint)uidc + 492 + (int)(port * 8u)), bitIndex, value);
    }

    internal static int Uidc2GetUseBit(USB.UIDC2* uidc, int port, int bitIndex)
    {
        return bit((uint)*(int*)((nint)uidc + 492 + port * 8 + 4), (uint)bitIndex);
    }

    internal static void Uidc2SetUseBit(USB.UIDC2* uidc, int port, int bitIndex, int value)
    {
        set_bit((uint*)((nint)uidc + 492 + port * 8 + 4), (uint)bitIndex, (uint)value);
    }

    internal static void Uidc2MapPin(USB.UIDC2* uidc, int pin, int* port, int* bitIndex)
    {
        // Pins come in pairs: odd pin 2k+1 and even pin 2k+2 share the bit index k mod 8. Pin 1
        // gives port 3 bit 0, pin 2 port 2 bit 0, pin 17 port 1 bit 0, and pin 33 port 5 bit 0.
        // Pins from 49 up leave port and bitIndex untouched.
        bool odd = pin % 2 != 0;
        pin = (pin - 1) / 2;
        if (pin >= 0 && pin <= 7) {
            *bitIndex = pin;
            *port = odd ? 3 : 2;
        } else if (pin >= 8 && pin <= 15) {
            *bitIndex = pin - 8;
            *port = odd ? 1 : 0;
        } else if (pin >= 16 && pin <= 23) {
            *bitIndex = pin - 16;
            *port = odd ? 5 : 4;
        }
    }

    internal static void Uidc2MapConnectorPin(USB.UIDC2* uidc, int pin, int* port, int* bitIndex)
    {
        int group;
        int offset;
        // Pins above 50 use ports counted from 6 and restart at 1. Odd pins go to even ports and
        // even pins to the next port, with bits counted down from 7. Pin 1 gives port 0 bit 7, pin
        // 2 port 1 bit 7, pin 3 port 0 bit 6, and pin 17 port 2 bit 7.
        if (pin <= 50) {
            offset = 0;
        } else {
            offset = 6;
            pin -= 50;
        }
        if (pin % 2 != 0) {
            pin >>= 1;
            group = pin / 8;
            pin -= group * 8;
            *bitIndex = 7 - pin;
            *port = offset + group * 2;
        } else {
            pin = (pin - 1) >> 1;
            group = pin / 8;
            pin -= group * 8;
            *bitIndex = 7 - pin;
            *port = offset + group * 2 + 1;
        }
    }

    /// <summary>
    /// These read and write the whole use mask of a port at once.
    /// </summary>
    internal static uint Uidc2GetUseBits(USB.UIDC2* uidc, int port) { return (uint)*(int*)((nint)uidc + 492 + port * 8 + 4); }
    internal static void Uidc2SetUseBits(USB.UIDC2* uidc, int port, uint value) { *(int*)((nint)uidc + 492 + port * 8 + 4) = (int)value; }

    // Page manager
    internal static void PageManagerReset(MOL.uPage_Manager* manager)
    {
        *(short*)((nint)manager + 4) = (short)*(int*)((nint)manager + 13724);
        *(short*)((nint)manager + 6) = 0;
        *(short*)((nint)manager + 13732) = 0;
    }

    /// <summary>
    /// Pages are 724-byte User_Page records from offset 12, and waveforms are 132-byte WF records
    /// from 11596. Since 12 + 16 x 724 = 11596 and 11596 + 16 x 132 = 13708, each array has room
    /// for 16 before the scalar fields, and the page count here must stay within that.
    /// </summary>
    internal static void PageManagerSetPageCount(MOL.uPage_Manager* manager, uint count) { *(int*)((nint)manager + 13728) = (int)count; }
    internal static uint PageManagerGetPageCount(MOL.uPage_Manager* manager) { return (uint)*(int*)((nint)manager + 13728); }

    internal static void PageManagerSetMaxBlock(MOL.uPage_Manager* manager, uint block)
    {
        *(int*)((nint)manager + 13724) = (int)block;
        *(short*)((nint)manager + 4) = (short)block;
    }

    internal static uint PageManagerGetMaxBlock(MOL.uPage_Manager* manager) { return (uint)*(int*)((nint)manager + 13724); }

    internal static short PageManagerGetPrevious(MOL.uPage_Manager* manager)
    {
        // The current page index is the short at 13732, and its record starts at 12 + index x 724.
        // Example: index 2 reads the short at 1460 + 146 = 1606.
        return *(short*)((nint)manager + 12 + *(short*)((nint)manager + 13732) * 724 + 146);
    }

    internal static short PageManagerGetNumber(MOL.uPage_Manager* manager)
    {
        return *(short*)((nint)manager + 12 + *(short*)((nint)manager + 13732) * 724 + 144);
    }

    /// <summary>
    /// The current block is reset to the maximum block by PageManagerReset and
    /// PageManagerSetMaxBlock.
    /// </summary>
    internal static short PageManagerGetCurrentBlock(MOL.uPage_Manager* manager) { return *(short*)((nint)manager + 4); }

    internal static void PageManagerClearPage(MOL.uPage_Manager* manager)
    {
        UserPageClear((MOL.User_Page*)((nint)manager + 12 + *(short*)((nint)manager + 13732) * 724));
    }

    internal static void PageManagerSetWaveform(MOL.uPage_Manager* manager, MOL.WF* waveform)
    {
        // Copies into the waveform slot of the current page, at 11596 + index x 132.
        WfCopy((MOL.WF*)((nint)manager + 11596 + *(short*)((nint)manager + 13732) * 132), waveform);
    }

    internal static void PageManagerGetWaveform(MOL.uPage_Manager* manager, MOL.WF* waveform)
    {
        WfCopy(waveform, (MOL.WF*)((nint)manager + 11596 + *(short*)((nint)manager + 13732) * 132));
    }

    internal static void PageManagerSetRamNumber(MOL.uPage_Manager* manager, short ramNumber)
    {
        *(short*)((nint)manager + 13712) = ramNumber;
        // The RAM number is kept both in the manager at 13712 and in the current page, which also
        // reselects its SRAM port.
        UserPageSetRamNumber((MOL.User_Page*)((nint)manager + 12 + *(short*)((nint)manager + 13732) * 724), ramNumber);
    }

    internal static void PageManagerAddData(MOL.uPage_Manager* manager, uint value)
    {
        // The running address at 13736 is shared by all pages and rises by one for each word, so
        // the next page's data follows on from the last. Example: address 0x1000 sends the word to
        // 0x1000 and leaves 0x1001.
        UserPageAddData((MOL.User_Page*)((nint)manager + 12 + *(short*)((nint)manager + 13732) * 724), value, (uint*)((nint)manager + 13736));
    }

    internal static void PageManagerClear(MOL.uPage_Manager* manager)
    {
        // Releases every slot up to the count, used or not, then resets the current page and
        // block.
        for (short i = 0; (uint)i < (uint)*(int*)((nint)manager + 13728); i++) {
            UserPageRelease((MOL.User_Page*)((nint)manager + 12 + i * 724));
        }
        PageManagerReset(manager);
    }

    internal static void PageManagerFlushPage(MOL.uPage_Manager* manager)
    {
        UserPageFlush((MOL.User_Page*)((nint)manager + 12 + *(short*)((nint)manager + 13732) * 724));
    }

    internal static void PageManagerSetLast(MOL.uPage_Manager* manager, [MarshalAs(UnmanagedType.U1)] bool last)
    {
        UserPageSetLast((MOL.User_Page*)((nint)manager + 12 + *(short*)((nint)manager + 13732) * 724), last);
    }

    internal static void PageManagerCommit(MOL.uPage_Manager* manager)
    {
        // The first page index comes from 13740 and the count from 13744.
        PageManagerWrite(manager, (uint)*(int*)((nint)manager + 13740), (uint)*(int*)((nint)manager + 13744));
    }

    internal static void PageManagerResetSize(MOL.uPage_Manager* manager)
    {
        *(int*)((nint)manager + 13716) = 0;
        *(int*)((nint)manager + 13720) = 0;
    }

    /// <summary>
    /// The fill clock is a plain word at 13708, the first field after the waveform array.
    /// </summary>
    internal static uint PageManagerGetFillClock(MOL.uPage_Manager* manager) { return (uint)*(int*)((nint)manager + 13708); }
    internal static void PageManagerSetFillClock(MOL.uPage_Manager* manager, uint clock) { *(int*)((nint)manager + 13708) = (int)clock; }

    internal static void PageManagerWrite(MOL.uPage_Manager* manager, uint first, uint count)
    {
        // Indices are page slots counted from 0, so first + count must stay within the 16 slots.
        for (uint i = first; i < first + count; i++) {
            UserPageFlush((MOL.User_Page*)((nint)manager + 12 + i * 724));
        }
    }

    // User page
    internal static void UserPageInit(MOL.User_Page* page)
    {
        *(short*)((nint)page + 144) = 0;
        *(short*)((nint)page + 146) = 0;
        *(short*)((nint)page + 148) = 0;
        *(int*)((nint)page + 160) = 0;
        *(int*)((nint)page + 152) = 0;
        *(int*)((nint)page + 156) = 0;
        *(int*)((nint)page + 164) = 0;
        *(int*)((nint)page + 168) = 65520;
        *(short*)((nint)page + 172) = 0;
        *(short*)((nint)page + 136) = 0;
        *(short*)((nint)page + 138) = 0;
        *(int*)((nint)page + 140) = 0;
        *(sbyte*)((nint)page + 174) = 0;
        *(sbyte*)((nint)page + 175) = 10;
        *(sbyte*)((nint)page + 176) = 1;
        *(sbyte*)((nint)page + 177) = 1;
    }

    /// <summary>
    /// A page in state 2 is flushed first. The data block at 164 is then freed and UserPageInit
    /// resets every field, so a released page reports unused.
    /// </summary>
    internal static void UserPageRelease(MOL.User_Page* page)
    {
        if (*(short*)((nint)page + 136) == 2) {
            UserPageFlush(page);
        }
        void* data = *(void**)((nint)page + 164);
        if (data != null) {
            delete(data);
        }
        UserPageInit(page);
    }

    internal static void UserPageSetLast(MOL.User_Page* page, [MarshalAs(UnmanagedType.U1)] bool last)
    {
        // Bit 0 of the flags at 140 marks the last page. -2 clears only that bit.
        if (last) {
            *(int*)((nint)page + 140) |= 1;
        } else {
            *(int*)((nint)page + 140) &= -2;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool UserPageIsUsed(MOL.User_Page* page)
    {
        // Any nonzero state at 136 counts as used.
        return *(short*)((nint)page + 136) != 0;
    }

    internal static void UserPageSetRamNumber(MOL.User_Page* page, short ramNumber)
    {
        *(short*)((nint)page + 172) = ramNumber;
        // The page begins with its SRAM_PORT, so the cast reaches offsets 8, 20 and 24 of the
        // page, which SramPortSelect sets or clears.
        SramPortSelect((MOL.SRAM_PORT*)page, (uint)*(short*)((nint)page + 172));
    }

    internal static void UserPageClear(MOL.User_Page* page)
    {
        // An unused page is left as it is. A used one is flushed, its counters at 148, 152 and 156
        // are reset and its state is set to 1, keeping its data block.
        if (*(short*)((nint)page + 136) != 0) {
            UserPageFlush(page);
            *(short*)((nint)page + 148) = 0;
            *(int*)((nint)page + 152) = 0;
            *(int*)((nint)page + 156) = 0;
            *(short*)((nint)page + 136) = 1;
        }
    }

    internal static void UserPageAddData(MOL.User_Page* page, uint value, uint* address)
    {
        // The word goes straight to the device at the manager's running address, through the USBX
        // of the page's SRAM port (offset 32), so a flush has nothing left to send.
        UsbxWrite(*(USB.USBX**)((nint)page + 32), *address, value);
        *address += 1u;
        *(int*)((nint)page + 152) += 1;
    }

    internal static void UserPageFlush(MOL.User_Page* page) { }

    // Waveform style
    internal static MOL.WF_style* WfStyleConstruct(MOL.WF_style* style)
    {
        WfStyleInit(style);
        return style;
    }

    internal static void WfStyleDestroy(MOL.WF_style* style) { WfStyleRelease(style); }

    internal static void WfStyleRelease(MOL.WF_style* style)
    {
        // Frees the name at 16, the data at 12 and the property at 20 when set, then zeroes all
        // six words, so a second release frees nothing.
        void* name = *(void**)((nint)style + 16);
        if (name != null) {
            delete(name);
        }
        void* data = *(void**)((nint)style + 12);
        if (data != null) {
            delete(data);
        }
        void* property = *(void**)((nint)style + 20);
        if (property != null) {
            delete(property);
        }
        WfStyleInit(style);
    }

    internal static void WfStyleInit(MOL.WF_style* style)
    {
        *(int*)((nint)style + 16) = 0;
        *(int*)style = 0;
        *(int*)((nint)style + 12) = 0;
        *(int*)((nint)style + 20) = 0;
        *(int*)((nint)style + 4) = 0;
        *(int*)((nint)style + 8) = 0;
    }

    internal static MOL.DSP_Filter* DspFilterConstruct(MOL.DSP_Filter* filter)
    {
        *(int*)filter = 0;
        *(int*)((nint)filter + 4) = 0;
        return filter;
    }

    internal static MOL.DSP_Filter* DspFilterConstruct(MOL.DSP_Filter* filter, int length)
    {
        *(int*)filter = 0;
        *(int*)((nint)filter + 4) = 0;
        // The length is the word at offset 4; the word at 0 starts at 0 in both constructors.
        DspFilterSetLength(filter, length);
        return filter;
    }

    internal static void DspFilterSetLength(MOL.DSP_Filter* filter, int length) { *(int*)((nint)filter + 4) = length; }

    internal static void* JeffPnsDelete(JEFF_pns* pns, uint flags)
    {
        JeffPnsDestroy(pns);
        if ((flags & 1u) != 0u) {
            delete(pns);
        }
        return pns;
    }

    internal static void* WfStyleDelete(MOL.WF_style* style, uint flags)
    {
        WfStyleDestroy(style);
        if ((flags & 1u) != 0u) {
            delete(style);
        }
        return style;
    }

    // Waveform computation
    internal static uint WaveformScale(MOL.WAVEFORM* waveform, uint value)
    {
        // Shifts into the 12-bit range: 0x12 gives 0x120, and values from 0x100 up lose their high
        // bits, so 0x100 gives 0.
        return value << 4 & 4095u;
    }

    internal static uint WaveformScale(MOL.WAVEFORM* waveform, uint value, uint multiplier, uint divisor)
    {
        // Multiplies before dividing, in 32-bit unsigned arithmetic: 100, 3 and 4 give 75. A
        // product above 4294967295 wraps before the division, and a divisor of 0 throws
        // DivideByZeroException.
        return value * multiplier / divisor;
    }

    internal static double WaveformSine(MOL.WAVEFORM* waveform, double cycles)
    {
        // cycles counts whole turns, so 0.25 gives sin(pi/2) = 1. The pi constant is cut to eight
        // places.
        return sin(cycles * 2d * 3.1415926);
    }

    internal static double WaveformSineAt(MOL.WAVEFORM* waveform, uint sample, double frequency)
    {
        // Sample times frequency divided by the sample rate at 480 gives the position in turns.
        return WaveformSine(waveform, sample * frequency / *(double*)((nint)waveform + 480));
    }

    internal static double WaveformTone(MOL.WAVEFORM* waveform, uint sample, uint cycles, uint length)
    {
        // The starting phase comes from offset 704, in degrees.
        return WaveformTone(waveform, sample, cycles, length, *(double*)((nint)waveform + 704));
    }

    internal static double WaveformTone(MOL.WAVEFORM* waveform, uint sample, uint cycles, uint length, double ini_phase)
    {
        // Example: sample 25 of length 100 with 1 cycle and phase 0 gives position 0.25 and a
        // result of 1. A phase of 90 degrees adds a quarter turn.
        double position = (double)sample / length * cycles + ini_phase / 360d;
        return WaveformSine(waveform, position);
    }

    internal static double WaveformTone(MOL.WAVEFORM* waveform, uint sample)
    {
        // The cycles come from 684 and the length from 688.
        return WaveformTone(waveform, sample, (uint)*(int*)((nint)waveform + 684), (uint)*(int*)((nint)waveform + 688));
    }

    internal static double WaveformTwoTone(MOL.WAVEFORM* waveform, uint sample)
    {
        // Each tone is halved before they are added, so the result stays within -1 to 1. The
        // second tone uses cycles at 692 and length at 696.
        double value = WaveformTone(waveform, sample, (uint)*(int*)((nint)waveform + 684), (uint)*(int*)((nint)waveform + 688)) / 2d;
        return value + WaveformTone(waveform, sample, (uint)*(int*)((nint)waveform + 692), (uint)*(int*)((nint)waveform + 696)) / 2d;
    }

    internal static double WaveformCarrier(MOL.WAVEFORM* waveform, uint sample)
    {
        // The period in samples is at 680: sample 10 of a 40-sample period is a quarter turn, to
        // which the phase at 704 is added.
        double position = (double)sample / (uint)*(int*)((nint)waveform + 680);
        position += *(double*)((nint)waveform + 704) / 360d;
        return WaveformSine(waveform, position);
    }

    /// <summary>
    /// The rate per sample is (end frequency at 728 - start at 720) / period at 744, so 0.01 to
    /// 0.03 over 100 samples gives 0.0002. WaveformChirp reads the stored rate, so this must run
    /// after any of those three change.
    /// </summary>
    internal static void WaveformUpdateChirpRate(MOL.WAVEFORM* waveform)
    {
        *(double*)((nint)waveform + 736) = (*(double*)((nint)waveform + 728) - *(double*)((nint)waveform + 720)) / *(double*)((nint)waveform + 744);
    }

    internal static void WaveformSetChirpMode(MOL.WAVEFORM* waveform, uint mode)
    {
        // Bit 0 of the word at 16 selects the chirp phase mode that WaveformChirp reads.
        if (mode != 0u) {
            *(int*)((nint)waveform + 16) |= 1;
        } else {
            *(int*)((nint)waveform + 16) &= -2;
        }
    }

    internal static double WaveformChirp(MOL.WAVEFORM* waveform, uint sample)
    {
        uint delay = (uint)*(int*)((nint)waveform + 752);
        // Before the delay of the word at 752 samples has passed, the output is 0.
        if (sample < delay) {
            return 0d;
        }
        sample -= delay;
        double period = *(double*)((nint)waveform + 744);
        // cycles counts completed sweeps, and sample becomes the position within the current
        // sweep.
        uint cycles = (uint)(sample / period);
        sample = (uint)(sample - cycles * period);
        double position = sample;
        double frequency = *(double*)((nint)waveform + 720) + position * *(double*)((nint)waveform + 736);
        // After the first sweep the frequency stays at the end value instead of ramping again.
        if (cycles != 0u) {
            frequency = *(double*)((nint)waveform + 728);
        }
        double phase;
        // With mode bit 0 set, the phase is position times the current frequency; otherwise it is
        // the mean of the start and current frequencies times position. Example: start 0.01, rate
        // 0.0002, sample 50 gives frequency 0.02; mode 0 gives 0.75 turns and -1, while mode 1
        // gives 1.0 turn and about 0.
        if ((*(int*)((nint)waveform + 16) & 1) != 0) {
            phase = position * frequency;
        } else {
            phase = 0.5 * (*(double*)((nint)waveform + 720) + frequency) * position;
        }
        return WaveformSine(waveform, phase);
    }

    internal static uint WaveformQuantize(MOL.WAVEFORM* waveform, double value)
    {
        // After the gain at 640, the range -1 to 1 maps onto 0 to twice the scale at 636. Example:
        // value 0.5, gain 1 and scale 2047 give 3070.5.
        value = (value * *(double*)((nint)waveform + 640) + 1d) * (uint)*(int*)((nint)waveform + 636);
        uint code = (uint)value;
        // Rounds half up: 3070.5 becomes 3071, and 3070.4 stays 3070.
        if (fabs(value - code) >= 0.5) {
            code++;
        }
        return code;
    }

    internal static double WaveformRaisedCosine(MOL.WAVEFORM* waveform, uint sample)
    {
        double value = sample;
        // The length is at 660: sample 0 gives 1, and sample length/2 gives 0.
        value = 1d + cos(6.2831852 * value / (uint)*(int*)((nint)waveform + 660));
        return value / 2d;
    }

    internal static double WaveformWindow(MOL.WAVEFORM* waveform, uint sample)
    {
        uint length = (uint)*(int*)((nint)waveform + 64);
        // Type 1 is the Blackman window, 2 Hann and 3 Hamming, each over the length at 64. Any
        // other type, including 0, gives 1, which means no window.
        switch ((uint)*(int*)((nint)waveform + 60)) {
        case 1:
            return 0.42 - 0.5 * cos(6.2831852 * sample / length) + 0.08 * cos(12.5663704 * sample / length);
        case 2:
            return 0.5 - 0.5 * cos(6.2831852 * sample / length);
        case 3:
            return 0.54 - 0.46 * cos(6.2831852 * sample / length);
        default:
            return 1d;
        }
    }

    internal static double WaveformWindowed(MOL.WAVEFORM* waveform, uint sample, uint type)
    {
        // The window scales the raw sample before it is quantized.
        return WaveformWindow(waveform, sample) * WaveformSample(waveform, sample, type);
    }

    internal static double WaveformSample(MOL.WAVEFORM* waveform, uint sample, uint type)
    {
        // Codes without a generator here give 0.
        switch ((MOL.AWG.WAVEFORM_CODE)type) {
        case MOL.AWG.WAVEFORM_CODE.SINE:
            return WaveformTone(waveform, sample);
        case MOL.AWG.WAVEFORM_CODE.TWO_TONE:
            return WaveformTwoTone(waveform, sample);
        case MOL.AWG.WAVEFORM_CODE.SIN_AB:
        case MOL.AWG.WAVEFORM_CODE.SIN_AB_PHASED:
            return WaveformCarrier(waveform, sample);
        case MOL.AWG.WAVEFORM_CODE.CHIRP_PCH:
        case MOL.AWG.WAVEFORM_CODE.CHIRP_PCT:
            return WaveformChirp(waveform, sample);
        case MOL.AWG.WAVEFORM_CODE.PULSE:
            return WaveformRaisedCosine(waveform, sample);
        default:
            return 0d;
        }
    }

    internal static uint WaveformSampleRaw(MOL.WAVEFORM* waveform, uint sample, uint type)
    {
        return WaveformQuantize(waveform, WaveformWindowed(waveform, sample, type));
    }

    internal static uint WaveformSampleCode(MOL.WAVEFORM* waveform, uint sample, uint type)
    {
        // The code is cut to 12 bits and then ANDed with the mask at 488, so a mask of 4095 keeps
        // the full code and 0 clears it.
        return WaveformSampleRaw(waveform, sample, type) & 4095u & (uint)*(int*)((nint)waveform + 488);
    }

    internal static uint WaveformSpreadBits(MOL.WAVEFORM* waveform, uint value, uint shift)
    {
        // The low four bits are reversed and spread one per nibble before the shift: bit 3 goes to
        // bit 0, bit 2 to bit 4, bit 1 to bit 8 and bit 0 to bit 12. So 1 gives 0x1000, 8 gives
        // 0x0001 and 15 gives 0x1111.
        uint result = 0u;
        for (int i = 0; i < 4; i++) {
            result |= (uint)(bit(value, (uint)(3 - i)) << i * 4);
        }
        return result << (int)shift;
    }

    internal static uint WaveformCheckLength(MOL.WAVEFORM* waveform, uint length)
    {
        // 0 accepts lengths from 16 to 4096; anything else returns 16384 (0x4000).
        return length >= 16u && length <= 4096u ? 0u : 16384u;
    }

    /// <summary>
    /// The status is always 0, whatever value is passed.
    /// </summary>
    internal static uint WaveformGetStatus(MOL.WAVEFORM* waveform, uint value) { return 0u; }

    /// <summary>
    /// Only bit 0 of the word at 8 is set; its other bits keep whatever the memory held.
    /// </summary>
    internal static MOL.USER_DATA* UserDataConstruct(MOL.USER_DATA* data)
    {
        *(int*)((nint)data + 4) = 0;
        *(int*)((nint)data + 8) |= 1;
        *(int*)data = 0;
        return data;
    }

    // Waveform manager
    internal static MOL.WF_Manager* WfManagerConstruct(MOL.WF_Manager* manager, sbyte* fileName)
    {
        // WfConstruct zeroes the WF part the manager begins with before the file name is stored.
        WfConstruct((MOL.WF*)manager);
        WfManagerLoad(manager, fileName);
        return manager;
    }

    internal static void WfManagerDestroy(MOL.WF_Manager* manager)
    {
        // The list and the name at 148 are released first, then the file name at 144.
        WfManagerRelease(manager);
        string_delete((sbyte**)((nint)manager + 144));
    }

    internal static void WfManagerRelease(MOL.WF_Manager* manager)
    {
        // The list holds the count at 132 of 132-byte WF records. Each is released before the
        // block itself is freed and the pointer cleared.
        byte* list = *(byte**)((nint)manager + 140);
        if (list != null) {
            for (int i = 0; i < *(int*)((nint)manager + 132); i++) {
                WfRelease((MOL.WF*)(list + i * 132));
            }
            delete(list);
            *(int*)((nint)manager + 140) = 0;
        }
        string_delete((sbyte**)((nint)manager + 148));
    }

    internal static void WfManagerSetFileName(MOL.WF_Manager* manager, sbyte* fileName)
    {
        string_delete((sbyte**)((nint)manager + 144));
        strasgn((sbyte**)((nint)manager + 144), fileName);
    }

    internal static MOL.WF* WfAssign(MOL.WF* target, MOL.WF* source)
    {
        // The WFU part is copied by value, then the twelve words from 80 to 124 and the byte at
        // 128. Pointers among them, such as the data at 92, the style at 96 and the name at 100,
        // are copied as they are, so source and target then refer to the same blocks.
        WfuAssign((MOL.Waveform.WFU*)target, (MOL.Waveform.WFU*)source);
        for (int offset = 80; offset <= 124; offset += 4) {
            *(int*)((nint)target + offset) = *(int*)((nint)source + offset);
        }
        *(byte*)((nint)target + 128) = *(byte*)((nint)source + 128);
        return target;
    }

    internal static void WfManagerResetAll(MOL.WF_Manager* manager)
    {
        for (int i = 0; i < *(int*)((nint)manager + 132); i++) {
            // Each record is reset through WfReset, which is WfRelease, so all their blocks and
            // names are freed.
            WfReset((MOL.WF*)(*(byte**)((nint)manager + 140) + i * 132));
        }
    }

    internal static MOL.Waveform.WFU_Marker* MarkerConstruct(MOL.Waveform.WFU_Marker* marker)
    {
        *(int*)marker = 0;
        *(int*)((nint)marker + 4) = 8;
        *(sbyte*)((nint)marker + 8) = 1;
        *(sbyte*)((nint)marker + 9) = 0;
        return marker;
    }

    internal static void WfSetPath(MOL.WF* waveform, sbyte* directory, sbyte* fileName)
    {
        strasgn((sbyte**)((nint)waveform + 16), directory);
        strasgn((sbyte**)((nint)waveform + 12), fileName);
    }

    internal static void WfRelease(MOL.WF* waveform)
    {
        // The WFU strings go first, then the data at 92, the style at 96 and the name at 100. The
        // words at 80 to 88 are zeroed so the record reads as empty.
        WfuRelease((MOL.Waveform.WFU*)waveform);
        void* data = *(void**)((nint)waveform + 92);
        if (data != null) {
            delete(data);
        }
        void* style = *(void**)((nint)waveform + 96);
        if (style != null) {
            delete(style);
        }
        *(int*)((nint)waveform + 88) = 0;
        *(int*)((nint)waveform + 84) = 0;
        string_delete((sbyte**)((nint)waveform + 100));
        *(int*)((nint)waveform + 80) = 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool WfIsSaveNameEmpty(MOL.WF* waveform)
    {
        // Empty means a null pointer at offset 8; a name set to an empty string still counts as
        // set.
        return *(int*)((nint)waveform + 8) == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool WfIsFileNameEmpty(MOL.WF* waveform)
    {
        return *(int*)((nint)waveform + 12) == 0;
    }

    internal static void WfuRelease(MOL.Waveform.WFU* wfu)
    {
        // Frees the directory at 16, the save name at 8 and the file name at 12, and zeroes the
        // words at 4 and 32.
        string_delete((sbyte**)((nint)wfu + 16));
        string_delete((sbyte**)((nint)wfu + 8));
        string_delete((sbyte**)((nint)wfu + 12));
        *(int*)((nint)wfu + 4) = 0;
        *(int*)((nint)wfu + 32) = 0;
    }

    internal static void WfuDeleteFile(MOL.Waveform.WFU* wfu)
    {
        // Removes the file by its bare name at 12, relative to the current directory, because the
        // directory at 16 is not joined to it.
        _unlink(*(sbyte**)((nint)wfu + 12));
    }

    internal static void WfuSetFilePath(MOL.Waveform.WFU* wfu, sbyte* path)
    {
        if (path == null) {
            return;
        }
        string_delete((sbyte**)((nint)wfu + 12));
        // Finds the last backslash (92). For example, C:\wave\a.wf stores a.wf as the file name
        // and C:\wave as the directory. With no backslash, or only one at index 0, the whole path
        // becomes the file name and the directory is kept.
        int separator = 0;
        for (int i = 0; path[i] != 0; i++) {
            if (path[i] == 92) {
                separator = i;
            }
        }
        if (separator == 0) {
            strasgn((sbyte**)((nint)wfu + 12), path);
        } else {
            // This writes a NUL into the caller's string, which stays cut at the directory
            // afterwards.
            path[separator] = 0;
            strasgn((sbyte**)((nint)wfu + 12), path + separator + 1);
            string_delete((sbyte**)((nint)wfu + 16));
            strasgn((sbyte**)((nint)wfu + 16), path);
        }
    }

    internal static void WfuSetSaveName(MOL.Waveform.WFU* wfu, sbyte* name)
    {
        string_delete((sbyte**)((nint)wfu + 8));
        strasgn((sbyte**)((nint)wfu + 8), name);
    }

    internal static MOL.WF* WfConstruct(MOL.WF* waveform)
    {
        // Zeroes all of the WF, so every string and block pointer starts null and
        // WfIsSaveNameEmpty and WfIsFileNameEmpty report true.
        memset(waveform, 0, (uint)sizeof(MOL.WF));
        return waveform;
    }

    internal static void WfCopy(MOL.WF* target, MOL.WF* source) { WfAssign(target, source); }
    internal static void WfReset(MOL.WF* waveform) { WfRelease(waveform); }
    /// <summary>
    /// A copy by value, so the string pointers at 8, 12 and 16 end up shared between source and
    /// target.
    /// </summary>
    internal static void WfuAssign(MOL.Waveform.WFU* target, MOL.Waveform.WFU* source) { *target = *source; }
    /// <summary>
    /// Only the file name is kept; the fields after the waveform part are not set yet, so there is
    /// no old name to free.
    /// </summary>
    internal static void WfManagerLoad(MOL.WF_Manager* manager, sbyte* fileName) { strasgn((sbyte**)((nint)manager + 144), fileName); }

    // Waveform memory
    internal static void WmClrDestroy(MOL.WM.WM_CLR* clr) { }
    /// <summary>
    /// Destroy and both start forms do nothing.
    /// </summary>
    internal static void WmClrStart(MOL.WM.WM_CLR* clr, uint first, uint second) { }
    internal static void WmClrStart(MOL.WM.WM_CLR* clr) { }

    internal static uint WmClrGetSample(MOL.WM.WM_CLR* clr, uint sample)
    {
        // clr is 15008 bytes past its owner, and WM_TC passes wm + 15008. The owner's byte 12
        // picks the pattern, and its words at 20 and 24 set the ratio.
        byte* owner = (byte*)clr - 15008;
        if (owner[12] == 0) {
            double phase = sample;
            phase *= (uint)*(int*)(owner + 20);
            phase /= (uint)*(int*)(owner + 24);
            phase *= 6.2831852;
            // Example: with the words at 20 and 24 both 4096, sample 1024 is a quarter turn and
            // gives 4044, and sample 0 gives 2022. The curve spans 0 to 4044.
            return (uint)(2022.4 * (1d + sin(phase)));
        }
        // Integer division comes first: with both words equal to 4, sample 7 gives 4, so the ramp
        // climbs in steps of 4.
        sample /= (uint)*(int*)(owner + 24);
        sample *= (uint)*(int*)(owner + 20);
        return sample;
    }

    internal static void WmClrTrigger(MOL.WM.WM_CLR* clr)
    {
        WmClrSetEnable(clr, true);
        WmClrSetLine(clr, 1, true);
        WmClrSetLine(clr, 1, false);
        WmClrSetLine(clr, 0, true);
        WmClrStrobe(clr);
        WmClrSetLine(clr, 0, false);
        WmClrSetEnable(clr, false);
    }

    internal static void WmClrSetLine(MOL.WM.WM_CLR* clr, int line, [MarshalAs(UnmanagedType.U1)] bool on)
    {
        // The control word 0x10 is written from the shadow at offset 8, one bit per line.
        set_bit((uint*)((nint)clr + 8), (uint)line, on ? 1u : 0u);
        UsbxWrite(*(USB.USBX**)clr, 16u, *(uint*)((nint)clr + 8));
    }

    internal static void WmClrSetEnable(MOL.WM.WM_CLR* clr, [MarshalAs(UnmanagedType.U1)] bool on) { WmClrSetLine(clr, 7, on); }
    internal static void WmClrStrobe(MOL.WM.WM_CLR* clr) { UsbxWrite(*(USB.USBX**)clr, 17u, 1u); }

    internal static void WM_DAC_reset(MOL.WM.WM_CLR* wm, [MarshalAs(UnmanagedType.U1)] bool on) { WmClrSetLine(wm, 2, on); }
    internal static void WM_Index_reset(MOL.WM.WM_CLR* wm, [MarshalAs(UnmanagedType.U1)] bool on) { WmClrSetLine(wm, 3, on); }
    internal static void WM_RZ(MOL.WM.WM_CLR* wm, [MarshalAs(UnmanagedType.U1)] bool on) { WmClrSetLine(wm, 4, on); }
    /// <summary>
    /// The select and the four TSEL values go to words 0x12 to 0x16 with no shadow, so they cannot
    /// be read back here.
    /// </summary>
    internal static void WM_SEL(MOL.WM.WM_CLR* wm, byte value) { UsbxWrite(*(USB.USBX**)wm, 18u, value); }
    internal static void WM_TSEL0(MOL.WM.WM_CLR* wm, byte value) { UsbxWrite(*(USB.USBX**)wm, 19u, value); }
    internal static void WM_TSEL1(MOL.WM.WM_CLR* wm, byte value) { UsbxWrite(*(USB.USBX**)wm, 20u, value); }
    internal static void WM_TSEL2(MOL.WM.WM_CLR* wm, byte value) { UsbxWrite(*(USB.USBX**)wm, 21u, value); }
    internal static void WM_TSEL3(MOL.WM.WM_CLR* wm, byte value) { UsbxWrite(*(USB.USBX**)wm, 22u, value); }

    internal static void WM_DDRRST(MOL.WM.WM_CLR* wm)
    {
        WmClrSetLine(wm, 5, true);
        WmClrSetLine(wm, 5, false);
    }

    internal static void WM_Reset_master(MOL.WM.WM_CLR* wm)
    {
        WmClrSetLine(wm, 6, true);
        WmClrSetLine(wm, 6, false);
    }

    internal static void WM_TC(MOL.WM.WM_CLR* wm, byte pattern, [MarshalAs(UnmanagedType.U1)] bool load)
    {
        // The byte at offset 12 selects sine (0) or ramp; a load sends one packet of 4096 samples
        // to words 0x1000 on, then triggers.
        *(byte*)((nint)wm + 12) = pattern;
        if (load) {
            // The packet comes from @new and is freed with delete once sent. packet[0] is the
            // start word address that UsbxWrite expects.
            uint* packet = (uint*)@new(4097u * 4u);
            packet[0] = 4096u;
            for (uint i = 0u; i < 4096u; i++) {
                // Passing wm + 15008 lets WmClrGetSample step back to wm and read the pattern
                // stored just above.
                packet[i + 1u] = WmClrGetSample((MOL.WM.WM_CLR*)((nint)wm + 15008), i);
            }
            UsbxWrite(*(USB.USBX**)wm, (byte*)packet, 4097 * 4);
            delete(packet);
            WmClrTrigger(wm);
        }
    }

    internal static void my_delay(uint milliseconds) {
        // Busy-waits on Environment.TickCount instead of sleeping, so it keeps the thread running
        // for the whole delay. Casting the difference to uint keeps the count right when TickCount
        // wraps, and 0 returns at once.
        uint start = (uint)System.Environment.TickCount;
        if (milliseconds > 0) {
            while ((uint)(System.Environment.TickCount - (int)start) < milliseconds) { }
        }
    }
}
