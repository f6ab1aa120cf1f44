/*
 * Puts the monitor's DDC bus behind ISimI2CCtrl by calling a native graphics-card library instead
 * of toggling pins. The native controller pointer, the callback handle and the init flag are
 * static, so every instance shares one native controller. The parameterless constructor creates
 * and initialises it only while _IsInit is false, and a count of live instances lets the finalizer
 * free it with the last instance. Packet and EDID calls go straight to DDCWrite and DDCRead with
 * an explicit slave address, while pin-level and byte-level members throw. InitConnectedMonitor
 * has to run before the monitor indexes used by SetConnectedMonitorIndex mean anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using VELTERO;

// Ignore Spelling: VELTERO DDC

namespace WinISP.BaseClass
{

    /// <summary>
    /// Every DDC transfer goes through the static pGraphicCardCtrl, whichever instance makes it.
    /// </summary>
    public class GraphicCardI2CCtrl : ISimI2CCtrl
    {
        /// <summary>
        /// StdCall delegate given to the native SetCallBack; the static GCHandle gch keeps it
        /// reachable while native code may hold its pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate string PCallBack(string strParam);

        /// <summary>
        /// Picks the native constructor overload in the GPUTypes constructor: AMD, NVIDIA and INTEL
        /// pass 1, 2 and 3, and AUTO_Search uses the parameterless overload.
        /// </summary>
        public enum GPUTypes
        {
            AUTO_Search = 0,
            AMD = 1,
            NVIDIA = 2,
            INTEL = 3,
        }

        /// <summary>
        /// Cast target of DllGetGraphicCardType's int. Its numbering differs from GPUTypes (INTEL
        /// is 0 here and 3 there), so a value of one enum can't be cast to the other.
        /// </summary>
        public enum GRAPHIC_CARD
        {
            INTEL = 0,
            AMD = 1,
            NVIDIA = 2,
            INTEL_IGCL = 3,
            NA = 4,
        }

        /// <summary>
        /// GetConnectedPortTypeByIdx casts the native int to this: NA is 0, HDMI 1, DISPALYPORT 2,
        /// VGA 3, DVI 4.
        /// </summary>
        public enum PortTypes
        {
            NA = 0,
            HDMI,
            DISPALYPORT,
            VGA,
            DVI,
        }

        //--------------------------------------------------------------------------------------------------
        // Monitor & Panel name define
        //-------------------------------------------------------------------------------------------------
        #region GraphicsCardCtrl DLL - define

        public GRAPHIC_CARD GraphicCardType;

        /// <summary>
        /// Returned as stored by GetConnectedPortType; nothing in this class assigns it, so it
        /// stays NA unless a caller sets it.
        /// </summary>
        public PortTypes PortType = PortTypes.NA;

        /// <summary>
        /// Static, so one handle serves all instances; FreeGraphicsCardCtrl frees it only when it
        /// is allocated.
        /// </summary>
        static GCHandle gch;// state saved from the GC

        #region GraphicsCardCtrl DLL - static const
        static IntPtr _hMod;
        /// <summary>
        /// Shared native controller passed to every DDC and monitor call; FreeGraphicsCardCtrl
        /// resets it to IntPtr.Zero.
        /// </summary>
        static IntPtr pGraphicCardCtrl;
        #endregion

        #region methods in GraphicsCardCtrl DLL
        /// <summary>
        /// CreateGraphicsCardCtrl calls this before creating the controller and ignores any
        /// exception it throws.
        /// </summary>
        [DllImport("GraphicsCardCtrl.dll", CallingConvention = CallingConvention.Cdecl)] static extern void SetCallBack([MarshalAs(UnmanagedType.FunctionPtr)] PCallBack pCallBack);

        //  CreateObject() -------------------------------------------------------
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "CreateGraphicCardCtrl", CallingConvention = CallingConvention.Cdecl)] extern public static IntPtr CreateGraphicCardCtrl();
        /// <summary>
        /// Same native entry point as the parameterless import, plus a GPU type number.
        /// </summary>
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "CreateGraphicCardCtrl", CallingConvention = CallingConvention.Cdecl)] extern public static IntPtr CreateGraphicCardCtrl(int GraphicCardType);

        //  DisposeObject() -------------------------------------------------------
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "DisposeGraphicCardCtrl", CallingConvention = CallingConvention.Cdecl)] extern public static void DisposeGraphicCardCtrl();

        //  InitObject() -------------------------------------------------------
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "InitGraphicCardCtrl", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] extern public static bool InitGraphicCardCtrl(IntPtr pGraphicCardCtrlObj);

        //  GetGraphicCardType() -------------------------------------------------------
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "DllGetGraphicCardType", CallingConvention = CallingConvention.Cdecl)] extern private static int DllGetGraphicCardType(IntPtr pGraphicCardCtrlObj);

        //  GetPortType() in CConnectPort --
        // Get Connected port type
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "GetPortType", CallingConvention = CallingConvention.Cdecl)] extern public static int GetPortType(IntPtr pGraphicCardCtrlObj);
        // Get Port type by index
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "GetPortType", CallingConvention = CallingConvention.Cdecl)] extern public static int GetPortType(IntPtr pGraphicCardCtrlObj, byte idx);

        //  GetMonitorName() ---------------------
        // Get tye 1st conneceted monitor name
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "DllGetMonitorName", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] extern public static bool DllGetMonitorName(IntPtr pGraphicCardCtrlObj, [Out] byte[] name);

        //  DDCRead() in CDDC --------------------------------------------------
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "DDCRead", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] extern public static bool DDCRead(IntPtr pGraphicCardCtrlObj, Byte slaveAddr, uint rdLen, [Out] byte[] rdBuf);

        //  DDCWrite() in CDDC --------------------------------------------------
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "DDCWrite", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] extern public static bool DDCWrite(IntPtr pGraphicCardCtrlObj, Byte slaveAddr, uint wrLen, byte[] wrBuf);

        //  InitConnectedMTKMonitor() in CMonitorModel --------------------------------------------------
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "InitConnectedMTKMonitor", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] extern public static byte InitConnectedMTKMonitor(IntPtr pGraphicCardCtrlObj);

        /// <summary>
        /// Chooses one monitor from the list that InitConnectedMTKMonitor built; the public
        /// SetConnectedMonitorIndex(byte) forwards here with the shared pointer.
        /// </summary>
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "SetConnectedMonitorIndex", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] extern public static void SetConnectedMonitorIndex(IntPtr pGraphicCardCtrlObj, byte idx);

        //  GetMonitorName() in CMonitorModel --------------------------------------------------
        [DllImport("GraphicsCardCtrl.dll", EntryPoint = "GetMonitorNameByIndex", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] extern public static void GetMonitorNameByIndex(IntPtr pGraphicCardCtrlObj, byte idx, [Out] byte[] pName);


        #endregion

        /// <summary>
        /// Static 13-byte buffer that GetMonitorName decodes, so every instance sees the same
        /// contents.
        /// </summary>
        static private byte[] MonitorName = new byte[13];
        #endregion
        //--------------------------------------------------------------------------------------------------
        // Call back function
        //-------------------------------------------------------------------------------------------------
        #region Call back function
        private static string CallBackFunction(String strParam)
        {
            // Hands the native string back unchanged.
            return (strParam);
        }
        #endregion

        //---------------------------------------------------------------------------
        // Exported Dll functions
        //---------------------------------------------------------------------------
        #region Exported Dll functions

        #region For self-managed IDisposable UnDisposeGraphicsCardCtrl
        public void ReCreateGraphicCardCtrl()
        {
            // Freeing first releases the old handle and native object before new ones replace them
            // in the static fields.
            FreeGraphicsCardCtrl();
            // _IsInit becomes true again only if both creation and InitGraphicCardCtrl succeed.
            CreateGraphicsCardCtrl();
        }

        /// <summary>
        /// Pins a new callback, registers it, then creates and initialises the native controller,
        /// storing the outcome in the static _IsInit.
        /// </summary>
        private void CreateGraphicsCardCtrl()
        {
            PCallBack callBack = new PCallBack(CallBackFunction);

            // Allocated before SetCallBack so the delegate can't be collected while native code
            // holds its pointer.
            gch = GCHandle.Alloc(callBack);

            try
            {
                // A failed registration is swallowed, so the controller is still created.
                SetCallBack(callBack);
            }
            catch (Exception)
            {
            }

            try
            {
                // A zero pointer means creation failed, and _IsInit is left unchanged.
                pGraphicCardCtrl = CreateGraphicCardCtrl();
                if (pGraphicCardCtrl != IntPtr.Zero)
                {
                    // Later parameterless constructors skip creation only after this returns true.
                    _IsInit = InitGraphicCardCtrl(pGraphicCardCtrl);
                }
            }
            catch (Exception ex)
            {
                // Errors from creation or init, such as a DllNotFoundException, reach the user as
                // a message box instead of being thrown.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Releases the callback handle and the native object, then clears the pointer and _IsInit
        /// so the next creation starts fresh.
        /// </summary>
        private void FreeGraphicsCardCtrl()
        {
            // Without this guard, freeing a handle that was never allocated, or was already freed,
            // would throw InvalidOperationException.
            if (gch.IsAllocated)
            {
                gch.Free();
            }

            // The native dispose takes no object argument.
            DisposeGraphicCardCtrl();

            pGraphicCardCtrl = IntPtr.Zero;

            // Cleared so the next parameterless constructor builds the controller again.
            _IsInit = false;
        }

        /// <summary>
        /// With two instances, the second finds _IsInit true and reuses the pointer the first
        /// created.
        /// </summary>
        public GraphicCardI2CCtrl()
        {
            // Counted before the early return, so every finalizer's decrement has a matching
            // increment.
            System.Threading.Interlocked.Increment(ref _instances);
            if (_IsInit) return;
            CreateGraphicsCardCtrl();
        }

        /// <summary>
        /// The shared controller is freed with the last of the instances that share it.
        /// </summary>
        ~GraphicCardI2CCtrl()
        {
            // Only the finalizer that takes the count from 1 to 0 frees; with three instances, the
            // first two finalizers only decrement.
            if (System.Threading.Interlocked.Decrement(ref _instances) == 0)
            {
                FreeGraphicsCardCtrl();
            }
        }
        #endregion

        #endregion
        #region GraphicsCardCtrl DLL - constructor
        /// <summary>
        /// GraphicsCardCtrl constructor.
        /// </summary>
        public GraphicCardI2CCtrl(GPUTypes type)
        {
            // A probe that its caller drops is counted too, so it doesn't free the shared controller.
            System.Threading.Interlocked.Increment(ref _instances);
            // Overwrites the static pointer every instance uses. This constructor calls neither
            // SetCallBack nor InitGraphicCardCtrl and leaves _IsInit as it was.
            switch (type)
            {
                case GPUTypes.AMD:
                    pGraphicCardCtrl = CreateGraphicCardCtrl(1);
                    break;
                case GPUTypes.NVIDIA:
                    pGraphicCardCtrl = CreateGraphicCardCtrl(2);
                    break;
                case GPUTypes.INTEL:
                    pGraphicCardCtrl = CreateGraphicCardCtrl(3);
                    break;
                case GPUTypes.AUTO_Search:
                    // Auto  search GPU type
                    pGraphicCardCtrl = CreateGraphicCardCtrl();
                    break;
                // Any other value leaves pGraphicCardCtrl unchanged.
                default:
                    break;
            }


        }

        #endregion


        //--------------------------------------------------------------------------------------------------
        // Public API
        //-------------------------------------------------------------------------------------------------
        #region Public API

        #region MHW ISEMBEDED API

        public Levels SDA
        {
            // SDA and SCL throw on both get and set, so callers have to use the packet-level
            // calls.
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public Levels SCL
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Open DDC port
        /// </summary>
        /// <returns></returns>
        public bool I2C_Start()
        {
            // Returns true without any native call; I2C_Stop is empty as well.
            return true;
        }
        /// <summary>
        /// Disable DDC port
        /// </summary>
        public void I2C_Stop()
        {
        }

        /// <summary>
        /// Read a byte from DDC
        /// </summary>
        /// <param name="IsAck"></param>
        /// <returns></returns>
        public byte I2C_RecvByte(bool IsAck)
        {
            // I2C_RecvByte and I2C_SendByte both throw NotImplementedException.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Send a byte to DDC
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool I2C_SendByte(byte data)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Sends all of arr to slvAddr in one DDCWrite; the address is a parameter here and is not
        /// taken from arr.
        /// </summary>
        public bool WriteData(byte slvAddr, byte[] arr)
        {
            unsafe
            {
                // A null arr passes the fixed statement but throws NullReferenceException at
                // arr.Length, while an empty arr calls DDCWrite with length 0.
                fixed (byte* pByteArr = arr)
                {
                    return DDCWrite(pGraphicCardCtrl, slvAddr, (uint)arr.Length, arr);
                }
            }
        }

        /// <summary>
        /// Throws, so in this class register reads go only through ReadData(data, wrCmds).
        /// </summary>
        public byte ReadData(byte slvAddr, byte[] arr)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes the EDID EEPROM (0xA0) one 8-byte page at a time, each led by its offset, and
        /// gives the EEPROM its write time after each page.
        /// </summary>
        public bool SetEDID(byte[] data)
        {
            unsafe
            {
                fixed (byte* pByteArr = data)
                {
                    // Walks data in 8-byte steps: 20 bytes give offsets 0, 8 and 16.
                    for (int offset = 0; offset < data.Length; offset += 8)
                    {
                        // The extra leading byte holds the offset, and Math.Min shortens the final
                        // page, so 20 bytes make pages of 9, 9 and 5 bytes.
                        byte[] page = new byte[Math.Min(8, data.Length - offset) + 1];
                        // The cast keeps only the low 8 bits, so an offset of 256 is sent as 0.
                        page[0] = (byte)offset;
                        Array.Copy(data, offset, page, 1, page.Length - 1);
                        // The first failed page returns false, and the pages before it have
                        // already been written.
                        if (!DDCWrite(pGraphicCardCtrl, 0xA0, (uint)page.Length, page))
                        {
                            return (false);
                        }
                        // The pause follows every page, including the last.
                        WinIOLib.DelayMs(5);
                    }
                    // Also reached for an empty array, which writes nothing and reports success.
                    return (true);
                }
            }
        }

        /// <summary>
        /// Reads data.Length bytes of the EDID EEPROM from offset 0.
        /// </summary>
        public bool GetEDID(byte[] data)
        {
            unsafe
            {
                fixed (byte* pByteArr = data)
                {
                    // A one-byte write of 0 to 0xA0 comes first, then data.Length bytes are read
                    // from 0xA1; && skips the read when the write fails.
                    return (DDCWrite(pGraphicCardCtrl, 0xA0, 1, new byte[] { 0 }) && DDCRead(pGraphicCardCtrl, 0xA1, (uint)data.Length, data));
                }
            }
        }
        #endregion

        /// <summary>
        /// Raw DDC write
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool WriteData(byte[] data)
        {
            // data[0] is the slave address and the rest is the payload, so {0x50, 0x01, 0x02}
            // writes two bytes to 0x50. An empty array throws IndexOutOfRangeException here.
            byte slvAddr = data[0];
            // A one-byte array leaves an empty payload, and DDCWrite is then called with length 0.
            byte[] wrData = new byte[data.Length - 1];
            Array.Copy(data, 1, wrData, 0, wrData.Length);
            unsafe
            {
                fixed (byte* pWrCmds = wrData)
                {
                    return (DDCWrite(pGraphicCardCtrl, slvAddr, (uint)wrData.Length, wrData));
                }
            }
        }

        /// <summary>
        /// Raw DDC read
        /// </summary>
        /// <param name="data"></param>
        /// <param name="wrCmds">wrCmds[0] is the read address; without it nothing is read.</param>
        /// <returns></returns>
        public bool ReadData(byte[] data, byte[] wrCmds = null)
        {
            // Reads data.Length bytes from the address in wrCmds[0]; any later bytes of wrCmds are
            // not sent.
            UInt32 dataSize = (UInt32)data.Length;
            unsafe
            {
                fixed (byte* pData = data)
                {
                    // && short-circuits, so a null wrCmds returns false without a native call,
                    // while an empty wrCmds throws IndexOutOfRangeException.
                    return(wrCmds != null && DDCRead(pGraphicCardCtrl, wrCmds[0], dataSize, data));
                }
            }
        }

        public bool Init()
        {
            // Returns true as soon as a parameterless constructor has initialised the shared
            // controller.
            if (_IsInit) return true;
            // Tries to initialise the current pointer but leaves _IsInit unchanged, so the next
            // call tries again.
            return InitGraphicCardCtrl(pGraphicCardCtrl);
        }

        /// <summary>
        /// Get the type of NVIDIA\AMD\INTEL GraphicCard
        /// </summary>
        public GRAPHIC_CARD GetGraphicCardType
        {
            get
            {
                // Asks the native library on every read and stores the answer in the public
                // GraphicCardType field.
                GraphicCardType = (GRAPHIC_CARD)DllGetGraphicCardType(pGraphicCardCtrl);
                return GraphicCardType;
            }
        }

        /// <summary>
        /// Get the connected type of NVIDIA\AMD\INTEL GraphicCard
        /// </summary>
        public PortTypes GetConnectedPortType
        {
            get
            {
                // No native call is made; the stored field is returned.
                return (PortType);
            }
        }
        /// <summary>
        /// Get the connected type of NVIDIA\AMD\INTEL GraphicCard
        /// </summary>
        public PortTypes GetConnectedPortTypeByIdx(byte idx)
        {
          // The native int is cast directly, so a value outside 0 to 4 gives an unnamed PortTypes
          // value.
          return (PortTypes)GetPortType(pGraphicCardCtrl, idx);
        }

        /// <summary>
        /// After call InitConnectedMTKMonitor, use this API to get the monitor name by call GetMonitorNameByIndex()
        /// </summary>
        public string GetMonitorName
        {
            get
            {
                // All 13 bytes are decoded, zeros included, so the string is always 13 characters
                // long.
                return (Encoding.ASCII.GetString(MonitorName));
            }
        }

        /// <summary>
        /// Get tge MTK monitor list
        /// </summary>
        public List<string> InitConnectedMonitor
        {
            // Has the native library build its monitor list, then reads each name by position; a
            // list position is the index passed to GetMonitorNameByIndex.
            get
            {
                byte dataLen = 13;
                List<string> tempMonitorModelNameCandidates = new List<string>();
                byte MTKMonitorCnt = 0;
                byte i;
                // One 13-byte buffer is reused for every index, so no name longer than 13 bytes
                // can come back.
                byte[] modelName = new byte[dataLen];

                // The count is a byte, so at most 255 names are read; a count of 0 returns an
                // empty list.
                MTKMonitorCnt = InitConnectedMTKMonitor(pGraphicCardCtrl);

                for (i = 0; i < MTKMonitorCnt; i++)
                {
                    unsafe
                    {
                        fixed (byte* pMonitorModelName = modelName)
                        {
                            GetMonitorNameByIndex(pGraphicCardCtrl, i, modelName);
                        }

                        string monitorModelName = Encoding.ASCII.GetString(modelName);
                        // Strips newlines, carriage returns and NUL padding, so "ABC\n" followed
                        // by zeros becomes "ABC".
                        monitorModelName = monitorModelName.Replace("\n", "").Replace("\r", "").Replace("\0", "");
                        tempMonitorModelNameCandidates.Add(monitorModelName);
                    }
                }

                return tempMonitorModelNameCandidates;
            }
        }

        public void SetConnectedMonitorIndex(byte index)
        {
            // Passing the shared pointer selects the two-argument static import, not this method.
            SetConnectedMonitorIndex(pGraphicCardCtrl, index);
        }
        #endregion
        //---------------------------------------------------------------------------
        // Local variable
        //---------------------------------------------------------------------------
        #region For singleton design
        static bool _IsInit = false;
        /// <summary>
        /// Live-instance count that both constructors raise and the finalizer lowers; when it falls
        /// to 0, the native controller is freed.
        /// </summary>
        static int _instances = 0;
        #endregion

    }
}
