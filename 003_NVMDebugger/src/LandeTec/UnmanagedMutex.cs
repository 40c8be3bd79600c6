/*
 * Wraps a named Win32 mutex through kernel32 calls so that threads or processes using the same
 * name can share one lock. Create must run first and stores the handle that Lock, Release and Free
 * act on. Free releases and disposes that handle, and the finalizer calls Free as a last resort.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace LandeTec
{

    class UnmanagedMutex
    {
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeWaitHandle CreateMutex(IntPtr lpMutexAttributes,
                                                         bool bInitialOwner, string lpName);

        [DllImport("kernel32.dll")]
        private static extern bool ReleaseMutex(SafeWaitHandle hMutex);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

        /// <summary>
        /// If the owner never calls Free, the finalizer does it.
        /// </summary>
        ~UnmanagedMutex()
        {
            Free();
        }


        public void Create(string cName, bool iLock)
        {
            if (cName == null || cName.Length == 0)
                throw new ArgumentNullException("nameValue");

            // Calling Create again drops any earlier handle before the new one replaces it.
            Free();

            // iLock asks for initial ownership when the mutex is created.
            handleValue = CreateMutex(IntPtr.Zero, iLock, cName);
                                        
            if (handleValue.IsInvalid)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        public void Release()
        {
            if (handleValue != null)
                ReleaseMutex( handleValue);
        }

        SafeWaitHandle handleValue = null;

        public void Lock()
        {
            if (handleValue != null && !handleValue.IsInvalid)
                WaitForSingleObject(handleValue.DangerousGetHandle(), -1);
        }

        public void Free()
        {
            // Release runs before Dispose because the handle must still be open to give up
            // ownership.
            Release();

            if (handleValue != null)
            {
                handleValue.Dispose();
                handleValue = null;
            }
        }
    }

 }
