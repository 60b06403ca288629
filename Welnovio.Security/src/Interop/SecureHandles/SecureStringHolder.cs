using System;
using System.Security;

namespace Interop.SecureHandles
{
    // smart pointer
    internal class SecureStringHolder : IDisposable
    {
        // the resource wrapped in this class.
        private SecureString m_handle;

        // constructor with initialization of the internal resource.
        public SecureStringHolder(SecureString _ptr)
        {
            m_handle = _ptr;
        }

        // default constructor.
        public SecureStringHolder()
        {
            m_handle = null;
        }

        // deref operator
        public SecureString GetHandle()
        {
            return m_handle;
        }

        // reset operator
        public void reset(SecureString _new_ptr)
        {
            SecureString old_ptr = m_handle;

            // if we are resetting with the same handle, we're not allowed to destroy
            // the resource, so we'll have to perform an identity check.
            if (!object.ReferenceEquals(old_ptr, _new_ptr))
            {
                if (old_ptr != null)
                    old_ptr.Dispose();
                m_handle = _new_ptr;
            }
        }

        public SecureString release()
        {
            SecureString returnvalue = m_handle;
            // is weak here - because we're releasing control
            m_handle = null;
            return returnvalue;
        }

        private void DisposeHandle()
        {
            if (m_handle != null)
                m_handle.Dispose();
        }

        // test if the stored resource handle is valid
        private bool valid()
        {
            return m_handle != null;
        }

        /// <summary>
        /// With no finalizer, only an explicit Dispose call wipes the password; disposing false
        /// does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeHandle();
            }
        }

        /// <summary>
        /// Safe to call twice, since SecureString tolerates repeated Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
