/*
 * DSM waveform selector codes, three chirp variants plus USER_DEFINED at 0x100.
 */
namespace MOL
{
    namespace DSM
    {
        public enum WAVEFORM_CODE : uint
        {
            LINEAR_CHIRP_DOWN = 0x02,
            TRIANGLE_CHIRP = 0x01,
            LINEAR_CHIRP = 0x00,
            USER_DEFINED = 0x100,
        }
    }
}
