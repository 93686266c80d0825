/*
 * Declares the AWG waveform selector codes and a one-byte parameter type tag as plain enums with
 * no behaviour of their own.
 */
namespace MOL
{
    namespace AWG
    {
        public enum WAVEFORM_CODE : uint
        {
            PNS = 0x64,//PN 序列输出
            CONSTANT = 0x65,//常数输出
            PULSE = 0x32,
            SINC = 0x20,
            RAMP = 0x1F,
            CHIRP_PCT = 0x16,
            CHIRP_PCH = 0x15,
            N_TONE = 0x04,
            TWO_TONE = 0x03,
            SIN_AB_PHASED = 0x05,
            SIN_AB = 0x02,
            SINE = 0x01,
            /// <summary>
            /// USER_DEFINED is the only code at or above 0x100.
            /// </summary>
            USER_DEFINED = 0x100,
        }

        public enum Waveform_Parameter_Type : byte//c++: unsigned __int8
        { 
            d = 1,
            i = 3,
            h = 2,
            u = 0,
        }
    }
}
