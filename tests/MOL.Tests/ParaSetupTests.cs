/*
 * Checks ParaSetupGetValue against an ini file with a section header, a commented SN line, padded
 * keys and values, and a second SN entry.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace MOL.Tests
{
    public unsafe class ParaSetupTests
    {
        [Fact]
        public void GetValue_finds_a_key_past_sections_and_comments_and_returns_0_for_a_missing_one()
        {
            // For the value to be 1001, the commented 9999 line must be skipped, the spaces around
            // key and value trimmed, and the first SN chosen over the later 2001.
            string path = TestDevice.Ini("[module]\n; SN=9999 is a comment\n NAME = WM401 \n SN = 1001 \nSN=2001\n");
            PARA_SETUP setup;
            sbyte* value = stackalloc sbyte[64];
            sbyte* name = (sbyte*)Marshal.StringToHGlobalAnsi(path);
            Module1.ParaSetupConstruct(&setup, name);
            fixed (byte* sn = "SN\0"u8, missing = "RATE\0"u8) {
                Assert.Equal(1, Module1.ParaSetupGetValue(&setup, (sbyte*)sn, value));
                Assert.Equal("1001", new string(value));
                Assert.Equal(0, Module1.ParaSetupGetValue(&setup, (sbyte*)missing, value));
            }
            Module1.ParaSetupDestroy(&setup);
            Marshal.FreeHGlobal((nint)name);
        }
    }
}
