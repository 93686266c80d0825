using System.IO;

namespace MOL.Tests
{
    /// <summary>
    /// Ini files for the modules that the test run's CYAPI_DEVICES names, and reads of their words
    /// through the library's own USB layer.
    /// </summary>
    static unsafe class TestDevice
    {
        public static string Ini(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        public static uint Word(USB.USBX* usbx, uint address)
        {
            uint value = 0xDEADu;
            Module1.UsbxRead(usbx, address, &value, 1);
            return value;
        }
    }
}
