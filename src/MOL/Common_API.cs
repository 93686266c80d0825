using System;
using System.Runtime.InteropServices;
using static Module1;

namespace MOL
{
    /// <summary>
    /// Opens the module whose serial number the ini file names (a line SN=...) and holds its
    /// native object, whose first 8 bytes point to the module's USBX. A serial that no device has
    /// leaves the USBX closed, and every read and write then skips it.
    /// </summary>
    public unsafe class Common_API : IDisposable
    {
        /// <summary>
        /// Native copy of the ini path; the derived DisposeModule frees it.
        /// </summary>
        protected sbyte* ini_file_name;
        internal void* module;

        protected Common_API(String ini_file, int size)
        {
            byte[] name = System.Text.Encoding.UTF8.GetBytes(ini_file + "\0");
            ini_file_name = (sbyte*)@new((uint)name.Length);
            Marshal.Copy(name, 0, (nint)ini_file_name, name.Length);
            // The native object and a closed USBX come first, so that a missing ini file, which
            // throws, still leaves an object that disposes cleanly.
            module = @new((uint)size);
            memset(module, 0, (uint)size);
            USB.USBX* usbx = (USB.USBX*)@new((uint)sizeof(USB.USBX));
            memset(usbx, 0, (uint)sizeof(USB.USBX));
            *(USB.USBX**)module = usbx;
            PARA_SETUP setup;
            sbyte* serial = stackalloc sbyte[256];
            serial[0] = 0;
            ParaSetupConstruct(&setup, ini_file_name);
            fixed (byte* key = "SN\0"u8) {
                ParaSetupGetValue(&setup, (sbyte*)key, serial);
            }
            ParaSetupDestroy(&setup);
            UsbxOpen(usbx, (uint)atoi(serial));
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // A second Dispose finds module null and does nothing.
            if (module == null) {
                return;
            }
            UsbxClose(*(USB.USBX**)module);
            delete(*(USB.USBX**)module);
            delete(module);
            module = null;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        ~Common_API()
        {
            Dispose(false);
        }
    }

    public class Common_API_SYN : Common_API
    {
        protected Common_API_SYN(String ini_file, int size) : base(ini_file, size) { }
    }
}
