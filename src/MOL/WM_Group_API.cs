using System;
using static Module1;

namespace MOL
{
    namespace WM
    {
        public partial class WM_Group_API : IDisposable
        {
            unsafe
            USB.USB_Group* ug;

            unsafe
            public WM_Group_API()
            {
                ug = (USB.USB_Group*)@new((uint)sizeof(USB.USB_Group));
                unsafe_call_open(ug);
            }

            /// <summary>
            /// Both the disposing and finalizer paths close the group and then free it; a second
            /// disposing call does nothing.
            /// </summary>
            void DisposeGroup(Boolean disposing)
            {
                if (disposing)
                {
                    DestroyGroup();
                }
                else
                {
                    FinalizeGroup();
                }
            }

            unsafe
            void DestroyGroup()
            {
                // Close comes before delete so the handle is released while the group object still
                // exists; a second Dispose finds ug null and does nothing.
                if (ug == null)
                {
                    return;
                }
                unsafe_call_close(ug);
                dll_delete(ug);
                ug = null;
            }

            unsafe
            void FinalizeGroup()
            {
                unsafe_call_close(ug);
                dll_delete(ug);
            }

            /// <summary>
            /// Reads module_count narrowed to 16 bits.
            /// </summary>
            unsafe
            public UInt16 number
            {
                get
                {
                    return (UInt16)ug->module_count;
                }
            }

            /// <summary>
            /// Index i is not checked against number; callers should keep it below number.
            /// </summary>
            unsafe
            public UInt16 get_sn(UInt16 i)
            {
                return (UInt16)ug->module_sn[i];
            }
            #region CLR

            virtual protected void Dispose(bool disposing)
            {
                DisposeGroup(disposing);
            }

            public void Dispose()
            {
                Dispose(true);
                // Dispose already ran the cleanup, so the finalizer is suppressed to keep ug from
                // being closed and freed a second time.
                System.GC.SuppressFinalize(this);
            }

            ~WM_Group_API()
            {
                Dispose(false);
            }
            #endregion
        }
    }
}
