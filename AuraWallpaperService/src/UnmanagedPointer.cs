/*
 * Owns one unmanaged memory block and frees it with the Marshal call that matches how it was
 * allocated, either on Dispose or from the finalizer. It converts implicitly to IntPtr, so it can
 * be passed wherever a raw pointer is expected.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace AuraWallpaperService
{
    internal sealed class UnmanagedPointer : IDisposable
    {
        IntPtr m_ptr;
        AllocMethod m_meth;

        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            m_meth = method;
            m_ptr = ptr;
        }
        ~UnmanagedPointer()
        {
            Dispose(false);
        }
        /// <summary>
        /// Frees at most once, because the pointer is cleared afterwards and later calls do
        /// nothing. An AllocMethod other than HGlobal or CoTaskMem frees nothing but still clears
        /// the pointer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (m_ptr != IntPtr.Zero)
            {
                if (m_meth == AllocMethod.HGlobal)
                {
                    Marshal.FreeHGlobal(m_ptr);
                }
                else if (m_meth == AllocMethod.CoTaskMem)
                {
                    Marshal.FreeCoTaskMem(m_ptr);
                }
                m_ptr = IntPtr.Zero;
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Returns IntPtr.Zero after disposal, and throws for a null wrapper.
        /// </summary>
        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            return ptr.m_ptr;
        }
        #endregion
    }
}
