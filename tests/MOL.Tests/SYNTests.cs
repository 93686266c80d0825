/*
 * Drives SYN against the test device with serial 2001 and reads its words back through the
 * library's USB layer. The first test checks that a new SYN clears words an earlier instance left
 * set, and that each frequency and phase code lands in its own word without disturbing the other
 * channel. The second checks that reset switches bit 0 of both line words.
 */
using Xunit;

namespace MOL.Tests
{
    public unsafe class SYNTests
    {
        /// <summary>
        /// Reads the USBX pointer from the first 8 bytes of the native object.
        /// </summary>
        static USB.USBX* Usbx(MOL.SYN.SYN api) { return *(USB.USBX**)api.syn; }

        [Fact]
        public void Constructor_initialises_and_each_code_lands_in_its_own_channel()
        {
            string ini = TestDevice.Ini("SN=2001\n");
            // The earlier instance on the same serial leaves words 0x10, 0x22 and 0x2A at 1, so
            // the zeros asserted below show the constructor clears them. Disposing it inside the
            // using also runs a second Dispose.
            using (MOL.SYN.SYN earlier = new MOL.SYN.SYN(ini)) {
                Module1.UsbxWrite(Usbx(earlier), 0x10u, 1u);
                Module1.UsbxWrite(Usbx(earlier), 0x22u, 1u);
                Module1.UsbxWrite(Usbx(earlier), 0x2Au, 1u);
                earlier.Dispose();
            }
            using MOL.SYN.SYN syn = new MOL.SYN.SYN(ini);
            Assert.Equal(0u, TestDevice.Word(Usbx(syn), 0x10));
            Assert.Equal(0u, TestDevice.Word(Usbx(syn), 0x22));
            Assert.Equal(0u, TestDevice.Word(Usbx(syn), 0x2A));
            syn.frequency_code_cha = 1000;
            syn.frequency_code_chb = 2000;
            syn.phase_code_cha = 90;
            Assert.Equal(1000u, TestDevice.Word(Usbx(syn), 0x21));
            Assert.Equal(2000u, TestDevice.Word(Usbx(syn), 0x29));
            Assert.Equal(90u, TestDevice.Word(Usbx(syn), 0x24));
            // Rewriting channel A and then setting B's phase must leave B's frequency and A's
            // phase unchanged, and the line words 0x20 and 0x28 at zero.
            syn.frequency_code_cha = 1500;
            syn.phase_code_chb = 180;
            Assert.Equal(1500u, TestDevice.Word(Usbx(syn), 0x21));
            Assert.Equal(2000u, TestDevice.Word(Usbx(syn), 0x29));
            Assert.Equal(90u, TestDevice.Word(Usbx(syn), 0x24));
            Assert.Equal(180u, TestDevice.Word(Usbx(syn), 0x2C));
            Assert.Equal(0u, TestDevice.Word(Usbx(syn), 0x20));
            Assert.Equal(0u, TestDevice.Word(Usbx(syn), 0x28));
        }

        [Fact]
        public void Reset_sets_and_clears_bit_0_of_both_line_words()
        {
            using MOL.SYN.SYN syn = new MOL.SYN.SYN(TestDevice.Ini("SN=2001\n"));
            syn.reset = true;
            Assert.Equal(1u, TestDevice.Word(Usbx(syn), 0x20));
            Assert.Equal(1u, TestDevice.Word(Usbx(syn), 0x28));
            syn.reset = false;
            Assert.Equal(0u, TestDevice.Word(Usbx(syn), 0x20));
            Assert.Equal(0u, TestDevice.Word(Usbx(syn), 0x28));
        }
    }
}
