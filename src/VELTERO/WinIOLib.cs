/*
 * Maps physical addresses into the process through the WinIo library and reads or writes bytes
 * there; it also offers busy-wait and message-pumping delays. Every access first calls Init, which
 * on first use loads the 32- or 64-bit library, initializes it and binds its GetPhyAddr entry.
 * Close shuts the library down and clears that state. The byte and word accessors share one cached
 * mapping: _pAddr is reused while the address equals _lastAddr, so alternating between addresses
 * remaps on each call.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Windows.Forms;

namespace VELTERO
{
    public class WinIOLib
    {
        #region Win IO method
        //===================================================================================

        [DllImport("kernel32.dll")]
        private static extern Int16 QueryPerformanceCounter(ref Int64 x);

        [DllImport("kernel32.dll")]
        private static extern Int16 QueryPerformanceFrequency(ref Int64 x);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(String DllName);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, String ProcName);


        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool SetPhysLongType(IntPtr PhysAddr, UInt32 PhysVal); //IN CHAR ... IN DWORD ...
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private unsafe delegate bool GetPhysLongType(IntPtr PhysAddr, UInt32* pPhysVal); //IN CHAR ... IN DWORD ...
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool InitializeWinIoType();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool ShutdownWinIoType();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public unsafe delegate byte* GetPhyAddrType(IntPtr PhysAddr);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Collects failure bits with OR: 1 when the library cannot be loaded, 2 when its
        /// initialization fails.
        /// </summary>
        private static int _lastErrCode = 0;
        private static IntPtr _hMod;
        private static bool _IsInit = false;
        private static byte[] _recvVals = new byte[4];
        private static uint _lastAddr = 0;

        /// <summary>
        /// _baseCnt holds performance-counter ticks per microsecond, set on the first DelayUs;
        /// _cpuCnt and _dlyCnt are shared scratch values for the current delay.
        /// </summary>
        private static double _baseCnt = 0.0;
        private static Int64 _cpuCnt = 0;
        private static Int64 _dlyCnt = 0;

        /// <summary>
        /// Microseconds used when DelayUs gets -1, as in the polling loops of SMBUSCtrl.
        /// </summary>
        public static int _dftI2CDlyTime = 10;
        private static GetPhyAddrType _getPhyAddr;

        private unsafe static byte* _pAddr = null;

        /// <summary>
        /// Returns at once after a successful first call; a 64-bit process loads WinIo64.dll. A
        /// failed load or initialization shows a message box and leaves _IsInit false, so each
        /// later access tries again and shows the message again.
        /// </summary>
        private static bool Init()
        {
            if (_IsInit == true)
            {
                return true;
            }
            if (IntPtr.Size == 4)
                _hMod = LoadLibrary("WinIo32.dll");
            else
                _hMod = LoadLibrary("WinIo64.dll");

            if (_hMod == IntPtr.Zero)
            {
                _lastErrCode = _lastErrCode | 1;
                MessageBox.Show("Can't find WinIo dll.\nMake sure the WinIo library files are located in the same directory as your executable file.", "DumpPhys", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            try
            {
                IntPtr ptr = GetProcAddress(_hMod, "InitializeWinIo");
                if (ptr != IntPtr.Zero)
                {
                    if (((InitializeWinIoType)Marshal.GetDelegateForFunctionPointer(ptr, typeof(InitializeWinIoType)))() == false)
                    {
                        _lastErrCode = _lastErrCode | 2;
                        MessageBox.Show("Error returned from InitializeWinIo.\nMake sure you are running with administrative privileges and that the WinIo library files are located in the same directory as your executable file.", "DumpPhys", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        FreeLibrary(_hMod);
                        _IsInit = false;
                        return false;
                    }
                    _getPhyAddr = (GetPhyAddrType)Marshal.GetDelegateForFunctionPointer(GetProcAddress(_hMod, "GetPhyAddr"), typeof(GetPhyAddrType));
                }
                _IsInit = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return _IsInit;
        }

        /// <summary>
        /// Calls Init first, so closing before any access loads the library only to shut it down;
        /// clearing _lastAddr and _pAddr makes the next access map its address again.
        /// </summary>
        public unsafe static void Close()
        {
            if (Init() == false)
            {
                return;
            }

            IntPtr ptr = GetProcAddress(_hMod, "ShutdownWinIo");
            if (ptr != IntPtr.Zero)
            {
                ((ShutdownWinIoType)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ShutdownWinIoType)))();
                FreeLibrary(_hMod);
                _IsInit = false;
                _hMod = IntPtr.Zero;
                _lastAddr = 0;
                _pAddr = null;
            }
        }

        /// <summary>
        /// Maps one address without touching the shared cache. In a 32-bit process the value is
        /// cast to int, so addresses above Int32.MaxValue become negative IntPtr values.
        /// </summary>
        public unsafe static byte* GetPhyMemAddr(UInt32 addr)
        {
            if (Init() == false)
            {
                return null;
            }

            IntPtr vAddr = IntPtr.Zero;
            try
            {
                if (IntPtr.Size == 4)
                {
                    vAddr = new IntPtr((int)addr);
                }
                else
                {
                    vAddr = (IntPtr)addr;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            return _getPhyAddr(vAddr);
        }

        // Little-Bytes order
        public unsafe static uint GetMemU32Val(uint addr)
        {
            if (Init() == false)
            {
                return 0;
            }
            if (_lastAddr != addr)
            {
                _pAddr = _getPhyAddr((IntPtr)(void*)addr);
                _lastAddr = addr;
            }
            _recvVals[0] = *(_pAddr);
            _recvVals[1] = *(_pAddr + 1);
            _recvVals[2] = *(_pAddr + 2);
            _recvVals[3] = *(_pAddr + 3);

            return BitConverter.ToUInt32(_recvVals, 0);
        }

        /// <summary>
        /// Writes the bytes in the same order GetMemU32Val reads them, so a write followed by a
        /// read of the same address returns val.
        /// </summary>
        public unsafe static void SetMemU32Val(uint addr, UInt32 val)
        {
            if (Init() == false)
            {
                return;
            }
            byte[] vals = BitConverter.GetBytes(val);

            if (_lastAddr != addr)
            {
                _pAddr = _getPhyAddr((IntPtr)(void*)addr);
                _lastAddr = addr;
            }
            *(_pAddr + 0) = vals[0];
            *(_pAddr + 1) = vals[1];
            *(_pAddr + 2) = vals[2];
            *(_pAddr + 3) = vals[3];
        }

        /// <summary>
        /// len is an end index, not a count: startIdx 2 with the default len 4 copies only indexes
        /// 2 and 3, and vals uses the same index as the pointer.
        /// </summary>
        public unsafe static void SetMemU32Val(byte* pAddr, byte[] vals, int startIdx = 0, int len = 4)
        {
            if (Init() == false)
            {
                return;
            }

            for (int i = startIdx; i < len; i++)
            {
                *(pAddr + i) = vals[i];
            }
        }

        public unsafe static void GetMemU32Val(byte* pAddr, byte[] vals, int startIdx = 0, int len = 4)
        {
            if (Init() == false)
            {
                return;
            }

            for (int i = startIdx; i < len; i++)
            {
                vals[i] = *(pAddr + i);
            }
        }

        /// <summary>
        /// SMBUSCtrl reaches its registers through this and cycles through different offsets, so
        /// most of its calls remap.
        /// </summary>
        public unsafe static byte GetMemU8Val(uint addr)
        {
            if (Init() == false)
            {
                return 0;
            }

            if (_lastAddr != addr)
            {
                _pAddr = _getPhyAddr((IntPtr)(void*)addr);
                _lastAddr = addr;
            }

            return *(_pAddr);
        }

        public unsafe static void SetMemU8Val(uint addr, byte val)
        {
            if (Init() == false)
            {
                return;
            }

            if (_lastAddr != addr)
            {
                _pAddr = _getPhyAddr((IntPtr)(void*)addr);
                _lastAddr = addr;
            }

            *(_pAddr) = val;
        }

        /// <summary>
        /// delay time,this method will not block message process of UI
        /// it will block all code behind this method by dtime
        /// </summary>
        public static void Delaytime(long dtime)
        {
            int startTime = Environment.TickCount;

            // Uses the raw TickCount difference, unlike ExDelayMs, which masks the sign bit.
            while (Environment.TickCount - startTime < dtime)
            {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// -1 selects _dftI2CDlyTime and 0 returns at once. The counter frequency becomes ticks per
        /// microsecond once, so 10,000,000 Hz gives 10, and a 10 µs delay spins until the counter
        /// passes start + 100, with no window messages processed.
        /// </summary>
        public static void DelayUs(int us = -1)
        {
            if (us == -1)
            {
                us = _dftI2CDlyTime;
            }

            if (us == 0)
            {
                return;
            }

            if (_baseCnt == 0)
            {
                Int64 cpuFreq = 0;
                QueryPerformanceFrequency(ref cpuFreq);
                _baseCnt = cpuFreq / (1000000.0);
            }

            QueryPerformanceCounter(ref _cpuCnt);

            _dlyCnt = _cpuCnt + (long)(_baseCnt * us);
            do
            {
                QueryPerformanceCounter(ref _cpuCnt);
            }
            while (_cpuCnt <= _dlyCnt);
        }

        /// <summary>
        /// Blocks the calling thread for the whole time, unlike Delaytime and ExDelayMs.
        /// </summary>
        public static void DelayMs(int ms)
        {
            DelayUs(ms * 1000);
        }

        /// <summary>
        /// Same sign-masked count as in SMBUSCtrl, so ExDelayMs stays correct across a wrap.
        /// </summary>
        private static int GetTickCount()
        {
            return Environment.TickCount & Int32.MaxValue;
        }
        /// <summary>
        /// 比较特殊使用了GetTickCount 但不会造成死锁
        /// 功能与Delaytime一样。区别是不会使用循环刷消息，区别典型就是打开窗口后，在窗口的OnPaint或者OnLayout时候调用DelayMS，
        /// 如果wd前台显示就会造成局部消息得不到响应，死锁了。
        /// 加头DoEvents或者强制后台显示（TopMost = false） 都可以避免这种情况
        /// </summary>
        public static void ExDelayMs(int ms)
        {
            int startTime = GetTickCount();//毫秒

            while (((GetTickCount() - startTime) & Int32.MaxValue) < ms)
            {
                Application.DoEvents();
            }
        }
        #endregion
    }
}
