/*
 * Wraps a native SYN_CLR block held in memory the base class allocates. The constructor casts that
 * memory to syn, runs SynClrConstruct on it, then resets and initialises it through
 * ini_default_value. Every property is write-only and forwards its value straight to a native call
 * on syn, so nothing is cached or readable. Disposal frees the native ini_file_name on the
 * disposing path before handing off to the base class.
 */
using System;
using static Module1;

namespace MOL
{
    namespace SYN
    {
        public class SYN : Common_API_SYN
        {
            unsafe
            public SYN_CLR* syn;

            unsafe
            public SYN(String ini_file) : base(ini_file, sizeof(SYN_CLR))
            {
                // The base constructor was given sizeof(SYN_CLR), so module is large enough for
                // this cast; syn must be set before SynClrConstruct and every later call.
                syn = (SYN_CLR*)module;
                SynClrConstruct(syn);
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
            internal unsafe void ini_default_value()
            {
                reset = false;
                // Internal reset is set true and then false, in that order, after the clock reset
                // and before SYN_init.
                SYN_reset_internal(syn, true);
                SYN_reset_internal(syn, false);
                SYN_init(syn, false);
            }

            public unsafe Boolean reset
            {
                set
                {
                    reset_clock(syn, value);
                }
            }

            public unsafe uint frequency_code_cha
            {
                set
                {
                    SYN_set_frequency_cha(syn, value);
                }
            }

            public unsafe uint frequency_code_chb
            {
                set
                {
                    SYN_set_frequency_chb(syn, value);
                }
            }

            public unsafe uint phase_code_cha
            {
                set
                {
                    SYN_set_phase_cha(syn, value);
                }
            }

            public unsafe uint phase_code_chb
            {
                set
                {
                    SYN_set_phase_chb(syn, value);
                }
            }

            override protected void Dispose(Boolean disposing)
            {
                DisposeModule(disposing);
            }
        }
    }
}
