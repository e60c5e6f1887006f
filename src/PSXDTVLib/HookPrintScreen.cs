using System;
using System.Runtime.InteropServices;

namespace daldenia.PSXDTVLib
{
    public class HookPrintScreen : IDisposable
    {
        unsafe HookWindow* hookWindow_;

        /// <summary>
        /// Creates the hidden window that claims Print Screen while prevention is on. Its
        /// messages are handled by the message loop of the thread that creates it.
        /// </summary>
        public unsafe HookPrintScreen()
        {
            hookWindow_ = NativeMethods.CreateHookWindow();
        }

        unsafe void destroyHookWindow()
        {
            if (hookWindow_ != null)
            {
                // The field is cleared before the native destroy call, so a repeated Dispose finds
                // null and never destroys the same window twice.
                HookWindow* tmp = hookWindow_;
                hookWindow_ = null;
                NativeMethods.DestroyHookWindow(tmp);
                NativeMethods.delete(tmp);
            }
        }

        public unsafe void SetPreventSnapshot([MarshalAs(UnmanagedType.U1)] bool bl)
        {
            // Does nothing when no hook window exists.
            if (hookWindow_ != null)
            {
                NativeMethods.SetHotKeys(hookWindow_, bl);
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The native window is released only on the disposing path.
            if (disposing)
            {
                destroyHookWindow();
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
