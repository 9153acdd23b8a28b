/*
 * Wraps one native snapshot handle from VSSHelper.dll for a given drive string. The constructor
 * creates the handle, and Prepare and GetVolumeRoot work on it. Dispose releases it once, or the
 * finalizer does so if Dispose is never called.
 */
using System;
using System.Runtime.InteropServices;

namespace VSSService
{
    class Snapshot : IDisposable
    {
        IntPtr _nativePtr;

		[DllImport("VSSHelper.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr NewSnapshot(string Drive);

		[DllImport("VSSHelper.dll", CharSet = CharSet.Unicode)]
		static extern void DestroySnapshot(IntPtr snapshot);

		[DllImport("VSSHelper.dll", CharSet = CharSet.Unicode)]
		static extern int Prepare(IntPtr snapshot);

		[DllImport("VSSHelper.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr GetVolumeRoot(IntPtr snapshot);

        public Snapshot(string drive)
        {
            _nativePtr = NewSnapshot(drive);
        }

        ~Snapshot()
        {
            Dispose(false);
        }

        public int Prepare()
        {
            return Prepare(_nativePtr);
        }

        public string GetVolumeRoot()
        {
            IntPtr str = GetVolumeRoot(_nativePtr);
            // The native result is read as a null-terminated UTF-16 string.
            return Marshal.PtrToStringUni(str);
        }

        // IDisposable
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // Zeroing the handle after release makes repeated Dispose calls, and any later
            // finalizer run, do nothing.
            if (_nativePtr != IntPtr.Zero)
            {
                DestroySnapshot(_nativePtr);
                _nativePtr = IntPtr.Zero;
            }
            
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
    }
}
