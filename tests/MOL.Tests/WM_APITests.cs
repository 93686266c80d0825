/*
 * Drives WM_API against the test device with serial 1001 and reads its words back through the
 * library's USB layer. The tests cover the line bits in word 0x10, the selector words from 0x12,
 * the table that tc loads from 0x1000, and an object whose serial matches no device. That object's
 * calls must reach nothing.
 */
using System;
using System.IO;
using MOL.WM;
using Xunit;

namespace MOL.Tests
{
    public unsafe class WM_APITests
    {
        static USB.USBX* Usbx(WM_API api) { return *(USB.USBX**)api.wm; }

        [Fact]
        public void Lines_selectors_and_pulses_land_in_their_words()
        {
            string ini = TestDevice.Ini("SN=1001\n");
            // The earlier instance leaves dac_reset set, so the check below shows the constructor
            // clears bit value 4 of word 0x10.
            using (WM_API earlier = new WM_API(ini)) {
                earlier.dac_reset = true;
                earlier.Dispose();
            }
            using WM_API wm = new WM_API(ini);
            Assert.Equal(0u, TestDevice.Word(Usbx(wm), 0x10) & 4u);
            wm.dac_reset = true;
            wm.index_reset = true;
            wm.rz = true;
            // 0x1C is 4 + 8 + 16, so dac_reset, index_reset and rz each own one bit. Clearing
            // index_reset removes 8 and leaves 0x14.
            Assert.Equal(0x1Cu, TestDevice.Word(Usbx(wm), 0x10));
            wm.index_reset = false;
            Assert.Equal(0x14u, TestDevice.Word(Usbx(wm), 0x10));
            wm.sel = 1;
            wm.tsel0 = 2;
            wm.tsel1 = 3;
            wm.tsel2 = 4;
            wm.tsel3 = 5;
            // sel and tsel0 to tsel3 land in consecutive words 0x12 to 0x16, holding 1 to 5.
            for (uint i = 0; i < 5; i++) {
                Assert.Equal(i + 1, TestDevice.Word(Usbx(wm), 0x12 + i));
            }
            wm.reset_master();
            wm.ddrrst();
            // reset_master and ddrrst leave the held lines in word 0x10 unchanged.
            Assert.Equal(0x14u, TestDevice.Word(Usbx(wm), 0x10));
        }

        [Fact]
        public void Tc_loads_a_sine_or_a_stepped_ramp_and_triggers()
        {
            using WM_API wm = new WM_API(TestDevice.Ini("SN=1001\n"));
            wm.freq_A = 1;
            wm.freq_B = 4;
            wm.tc(0, true);
            Assert.Equal(2022u, TestDevice.Word(Usbx(wm), 0x1000));
            Assert.Equal(4044u, TestDevice.Word(Usbx(wm), 0x1001));
            Assert.Equal(2022u, TestDevice.Word(Usbx(wm), 0x1002));
            wm.tc(1, true);
            // With freq_B at 4, each ramp value repeats four times.
            uint[] ramp = { 0, 0, 0, 0, 1, 1, 1, 1, 2 };
            for (uint i = 0; i < ramp.Length; i++) {
                Assert.Equal(ramp[i], TestDevice.Word(Usbx(wm), 0x1000 + i));
            }
            Assert.Equal(1u, TestDevice.Word(Usbx(wm), 0x11));
            Assert.Equal(0u, TestDevice.Word(Usbx(wm), 0x10) & 0x83u);
            wm.tc(0, false);
            Assert.Equal(1u, TestDevice.Word(Usbx(wm), 0x1004));
        }

        [Fact]
        public void An_unknown_serial_leaves_the_USBX_closed_and_a_missing_ini_throws()
        {
            using WM_API real = new WM_API(TestDevice.Ini("SN=1001\n"));
            real.sel = 7;
            using WM_API missing = new WM_API(TestDevice.Ini("SN=4242\n"));
            Assert.False(Module1.UsbxIsOpen(Usbx(missing)));
            // These calls must not reach the device: word 0x12 still holds the 7 written through
            // the real object.
            missing.sel = 9;
            missing.dac_reset = true;
            missing.freq_B = 4;
            missing.tc(0, true);
            missing.ddrrst();
            Assert.Equal(7u, TestDevice.Word(Usbx(real), 0x12));
            // The constructor throws only after the native object exists.
            Assert.Throws<FileNotFoundException>(() => new WM_API(Path.Combine(Path.GetTempPath(), "no-such.ini")));
            // The half-built object's finalizer must still run cleanly.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
