using System;
using System.Runtime.InteropServices;

namespace LandeTec {
    #region TSharedMemory

    /// <summary>
    /// mapped memory encapsulating class.
    /// </summary>
    internal class TSharedMemory
    {
        private const int TSharedMemoryHeaderSize = 8; // 8 is used to store number of attached processes and support for the Mutex

        private const int ERROR_ALREADY_EXISTS = 183;
        private const int FILE_MAP_WRITE = 0x0002;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, int flProtect, int dwMaximumSizeLow, int dwMaximumSizeHigh, string lpName);
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, int dwDesiredAccess, int dwFileOffsetHigh, int dwFileOffsetLow, int dwNumBytesToMap);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
        private int MaxSize = 0;
        private IntPtr lpvMem = IntPtr.Zero;
        private IntPtr hMapObject = IntPtr.Zero;
        private UnmanagedMutex Mutex = new UnmanagedMutex();

        /// <summary>
        /// destructor, frees all resources.
        /// </summary>
        ~TSharedMemory()
        {
            Free();
        }

        /// <summary>
        /// test for connected condition
        /// </summary>
        /// <returns>true if connected.</returns>
        public bool isConnected()
        {
            return hMapObject != IntPtr.Zero;
        }

        /// <summary>
        /// read and write memory access optimized for multi cpu operations
        /// </summary>
        ///<param name="cName">Creates named shared memory file.</param>
        ///<param name="iSize">specifies the number of bytes of memory to be created.</param>
        public void CreateSharedMemory(string cName, int iSize)
        {
            Free();
            MaxSize = iSize;
            iSize += TSharedMemoryHeaderSize;
            // create global mutex for globaly sharing access to mapped memory file.
            Mutex.Create(cName + "_mutex", false);
            LockRW();
            // try to create memory mapped file
            hMapObject = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 0x00000004, 0, iSize, cName);
            if (hMapObject == IntPtr.Zero)
            {
                UnLock();
                Mutex.Free();
                return; // failed
            }
            bool mustInit = (Marshal.GetLastWin32Error() != ERROR_ALREADY_EXISTS);
            // try to map view of file
            lpvMem = MapViewOfFile(hMapObject, FILE_MAP_WRITE, 0, 0, 0);
            if (lpvMem == IntPtr.Zero)
            {
                UnLock();
                return; // failed
            }
            int attachedProcesses = 0;
            if (mustInit)
            {
                for (int i = 0; i < iSize; i++) Marshal.WriteByte(lpvMem, i, 0);
                Marshal.WriteInt32(lpvMem, 4, MaxSize);
            }
            else // test for attached processes
            {
                attachedProcesses = GetAttachedProcesses();
                MaxSize = Marshal.ReadInt32(lpvMem, 4);
            }
            // increment attached processes
            attachedProcesses++; // add one
            // write attached processes
            Marshal.WriteInt32(lpvMem, 0, attachedProcesses);
            UnLock(); // successful construction
        }

        /// <summary>
        /// free_mmem - clean up resource consumption. should be automatically invoked on class destruction.
        /// </summary>
        public void Free()
        {
            if (hMapObject == IntPtr.Zero) return; // unused
            LockRW();
            if (hMapObject == IntPtr.Zero) // been used
            {
                UnLock();
                return; // free already
            }
            int attachedProcesses = GetAttachedProcesses();
            attachedProcesses--;
            Marshal.WriteInt32(lpvMem, 0, attachedProcesses);	// decrement attached processes
            attachedProcesses = GetAttachedProcesses();
            UnmapViewOfFile(lpvMem);
            CloseHandle(hMapObject);
            hMapObject = IntPtr.Zero;
            UnLock();
            Mutex.Free();
        }

        /// <summary>
        /// Returns the specified maximum allowable size of Mapped memory file. It is specified during initialization call.
        /// </summary>
        /// <returns>maximum allowable size of memory file specified during initialization call.</returns>
        public int GetMaxSize()
        {
            if (hMapObject == IntPtr.Zero) return 0; // not connected
            return MaxSize;
        }

        /// <summary>
        /// Returns the number of processes attached to mapped memory file
        /// </summary>
        /// <returns>number of processes attached to shared memory.</returns>
        public int GetAttachedProcesses()
        {
            if (hMapObject == IntPtr.Zero) return 0; // not connected
            int attachedProcesses = Marshal.ReadInt32(lpvMem, 0);
            return attachedProcesses;
        }

        /// <summary>
        /// acquires lock on mutex to allow read/write access.
        /// </summary>
        public void LockRW()
        {
            Mutex.Lock();
        }

        /// <summary>
        /// Releases acquired lock.
        /// </summary>
        public void UnLock()
        {
            Mutex.Release();
        }

        // direct memory read write access to given index.
        #region Direct_R_W_Access
        #region T_READ
        public int ReadInt32(int iAddr)
        {
            return Marshal.ReadInt32(lpvMem, TSharedMemoryHeaderSize + iAddr);
        }

        public Int16 ReadInt16(int iAddr)
        {
            return Marshal.ReadInt16(lpvMem, TSharedMemoryHeaderSize + iAddr);
        }

        public sbyte ReadInt8(int iAddr)
        {
            return (sbyte)ReadUInt8(iAddr);
        }

        public UInt32 ReadUInt32(int iAddr)
        {
            return (UInt32)ReadInt32(iAddr);
        }

        public UInt16 ReadUInt16(int iAddr)
        {
            return (UInt16)ReadInt16(iAddr);
        }

        public byte ReadUInt8(int iAddr)
        {
            return Marshal.ReadByte(lpvMem, TSharedMemoryHeaderSize + iAddr);
        }
        #endregion //T_READ
        #region T_WRITE
        public void WriteInt32(int iAddr, int iVal)
        {
            Marshal.WriteInt32(lpvMem, TSharedMemoryHeaderSize + iAddr, iVal);
        }
        public void WriteInt16(int iAddr, int iVal)
        {
            Marshal.WriteInt16(lpvMem, TSharedMemoryHeaderSize + iAddr, (Int16)iVal);
        }
        public void WriteInt8(int iAddr, int iVal)
        {
            WriteUInt8(iAddr, (byte)iVal);
        }
        public void WriteUInt32(int iAddr, uint iVal)
        {
            WriteInt32(iAddr, (int)iVal);
        }
        public void WriteUInt16(int iAddr, int iVal)
        {
            WriteInt16(iAddr, (short)iVal);
        }
        public void WriteUInt8(int iAddr, int iVal)
        {
            Marshal.WriteByte(lpvMem, TSharedMemoryHeaderSize + iAddr, (byte)iVal);
        }
        #endregion //T_WRITE
        #endregion //Direct_R_W_Access
    }
    #endregion //TSharedMemory
}
