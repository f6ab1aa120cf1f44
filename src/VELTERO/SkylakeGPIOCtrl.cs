/*
 * Drives one GPIO pad through a pointer into physical memory that WinIOLib supplies at
 * construction. All methods share the four-byte buffer _memVal: ToGPI and ToGPO write bytes 1 to 3
 * to set the pad's mode, SetGPO writes byte 0 for the output level, and GetGPI reads into byte 0
 * and tests bit 0x2. IsGPI and IsGPO check the buffer rather than the hardware, so the pad's
 * direction is known only from what was last written.
 */
namespace VELTERO
{
    public class SkylakeGPIOCtrl : IGPIOCtrl
    {
        /// <summary>
        /// 指向PAD控制器的内存映射指针
        /// </summary>
        unsafe byte* _pPhyMemAddr = null;
        /// <summary>
        /// Byte 1 records the last mode written by ToGPI (0x01) or ToGPO (0x02), and IsGPI and
        /// IsGPO test it.
        /// </summary>
        byte[] _memVal = new byte[4]; 

        unsafe public SkylakeGPIOCtrl(uint ctrlAddr)
        {
            _pPhyMemAddr = WinIOLib.GetPhyMemAddr(ctrlAddr);
            // The pad starts in output mode, so byte 1 of the buffer holds a known mode before any
            // other call.
            ToGPO();
        }

        unsafe public void SetGPO(Levels lvl)
        {
            if (IsGPI())
            {
                ToGPO();
            }
            if (lvl == Levels.High)
            {
                this._memVal[0] = 0x1;
            }
            else
            {
                this._memVal[0] = 0x0;
            }

            WinIOLib.SetMemU32Val(this._pPhyMemAddr, this._memVal, 0, 1);
        }

        unsafe public Levels GetGPI()
        {
            if (IsGPO())
            {
                ToGPI();
            }
            WinIOLib.GetMemU32Val(this._pPhyMemAddr, this._memVal, 0, 1);
            // A set bit 0x2 in byte 0 reads as High; any other value reads as Low.
            if ((this._memVal[0] & 0x2) == 0x2)
            {
                return Levels.High;
            }
            else
            {
                return Levels.Low;
            }
        }

        unsafe public void ToGPI()
        {
            this._memVal[1] = 0x01;
            this._memVal[2] = 0x00;
            this._memVal[3] = 0x80;
            WinIOLib.SetMemU32Val(this._pPhyMemAddr, this._memVal, 1, 4);
            WinIOLib.DelayUs(-1);
        }

        unsafe public void ToGPO()
        {
            this._memVal[1] = 0x02;
            this._memVal[2] = 0x00;
            this._memVal[3] = 0x80;
            WinIOLib.SetMemU32Val(this._pPhyMemAddr, this._memVal, 1, 4);
            WinIOLib.DelayUs(-1);
        }

        public bool IsGPI()
        {
            if ((this._memVal[1] & 0x01) == 0x01)
            {
                return true;
            }
            return false;
        }

        public bool IsGPO()
        {
            if ((this._memVal[1] & 0x02) == 0x02)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 手动输入GPIO电平
        /// </summary>
        public Levels Level
        {
            // Setting the property drives the pad as an output, while reading it first switches
            // the pad to input.
            set { SetGPO(value); }

            get { return GetGPI(); }
        }

    }
}
