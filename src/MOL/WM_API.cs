/*
 * Wraps a native WM_CLR block that Common_API allocates with sizeof(WM_CLR). Most members are
 * write-only properties or methods that pass their value or command straight to a native WM_ call
 * on wm. freq_A and freq_B differ: they write fields of the block directly instead of calling a
 * function. Construction ends by setting dac_reset to false. Disposal frees ini_file_name on the
 * disposing path before the base class runs.
 */
using System;
using static Module1;

namespace MOL
{
    namespace WM
    {
        public class WM_API : Common_API
        {
            unsafe
            public WM_CLR* wm;

            unsafe
            public WM_API(String ini_file) : base(ini_file, sizeof(WM_CLR))
            {
                // wm must be assigned before ini_default_value, which calls through it.
                wm = (WM_CLR*)module;
                ini_default_value();
            }

            unsafe void DisposeModule(bool disposing)
            {
                if (disposing)
                {
                    // The finally block makes base.Dispose run even if freeing the ini file name
                    // throws.
                    try
                    {
                        dll_delete(ini_file_name);
                        // Nulling the field leaves this object with no pointer to the freed name.
                        ini_file_name = null;
                    }
                    finally
                    {
                        base.Dispose(disposing);
                    }
                }
                else
                {
                    // On the finalizer path ini_file_name is left alone and only the base class
                    // runs.
                    base.Dispose(disposing);
                }
            }

            internal void ini_default_value()
            {
                // dac_reset is the only property the constructor writes.
                dac_reset = false;
            }

            unsafe
            public Boolean dac_reset
            {
                set
                {
                    WM_DAC_reset(wm, value);
                }
            }

            unsafe
            public Boolean index_reset
            {
                set
                {
                    WM_Index_reset(wm, value);
                }
            }

            unsafe
            public Boolean rz
            {
                set
                {
                    WM_RZ(wm, value);
                }
            }

            unsafe
            public Byte sel
            {
                set
                {
                    WM_SEL(wm, value);
                }
            }

            unsafe
            public Byte tsel0
            {
                set
                {
                    WM_TSEL0(wm, value);
                }
            }

            unsafe
            public Byte tsel1
            {
                set
                {
                    WM_TSEL1(wm, value);
                }
            }

            unsafe
            public Byte tsel2
            {
                set
                {
                    WM_TSEL2(wm, value);
                }
            }

            unsafe
            public Byte tsel3
            {
                set
                {
                    WM_TSEL3(wm, value);
                }
            }

            unsafe
            public UInt32 freq_A
            {
                set
                {
                    // In the default unchecked context the cast keeps the bits, so 3000000000 is
                    // stored as -1294967296.
                    wm->Freq_A = (int)value;
                }
            }

            unsafe
            public UInt32 freq_B
            {
                set
                {
                    // Same cast as freq_A: values above int.MaxValue are stored as negative ints.
                    wm->Freq_B = (int)value;
                }
            }

            unsafe
            public void reset_master()
            {
                WM_Reset_master(wm);
            }

            unsafe
            public void ddrrst()
            {
                WM_DDRRST(wm);
            }

            unsafe
            public void tc(Byte x, Boolean y)
            {
                WM_TC(wm, x, y);
            }

            #region CLR

            override protected void Dispose(bool disposing)
            {
                DisposeModule(disposing);
            }

            #endregion
        }
    }
}
