/*
 * Packs a SIGNATURE into its 8-byte form and unpacks it again.
 */
using Xunit;

namespace MOL.Tests
{
    public unsafe class SignatureTests
    {
        [Fact]
        public void The_8_byte_form_round_trips_the_flags_at_bytes_5_to_12()
        {
            MOL.SIGNATURE signature = default;
            byte* s = (byte*)&signature;
            byte* data = stackalloc byte[8];
            s[20] = 0x21;
            // Bytes 6 and 12 are flags 1 and 7 of the range 5 to 12, which is why byte 4 of the
            // packed form is 0x82. They are cleared before unpacking, so the loop shows that
            // exactly these two come back.
            s[6] = 1;
            s[12] = 1;
            Module1.SignatureToBytes(&signature, data);
            Assert.Equal(0x82, data[4]);
            s[6] = 0;
            s[12] = 0;
            Module1.SignatureFromBytes(&signature, data);
            Assert.Equal(0x21, s[20]);
            for (int i = 0; i < 8; i++) {
                Assert.Equal(i == 1 || i == 7 ? 1 : 0, s[5 + i]);
            }
        }
    }
}
