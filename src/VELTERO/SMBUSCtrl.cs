/*
 * Drives a memory-mapped SMBus host controller that sends bytes to a slave device. Register
 * properties read and write single bytes through WinIOLib at fixed offsets from a base address,
 * which must be set first. Each public WriteData overload loads the slave, command and data
 * registers, writes a start value to the control register, then polls the status register.
 * Transfers of up to three bytes wait up to 35 ms for the finish bit. Longer arrays stream through
 * the block data register one byte at a time, waiting for the busy bit after each. The only state
 * is the static base address, so every caller shares one controller.
 */
using System;

namespace VELTERO
{
    public static class SMBUSCtrl
    {
        private const byte _BIT0 = (1 << 0);//0x01
        private const byte _BIT1 = (1 << 1);//0x02
        private const byte _BIT2 = (1 << 2);//0x04
        private const byte _BIT3 = (1 << 3);//0x08
        private const byte _BIT4 = (1 << 4);//0x10
        private const byte _BIT5 = (1 << 5);//0x20
        private const byte _BIT6 = (1 << 6);//0x40
        private const byte _BIT7 = (1 << 7);//0x80

        // SMBus devices give up on a clock held low past 35 ms, so a transfer has ended by then.
        private const int _finishTimeoutMs = 35;

        //check smbus base addr
        private static uint _baseAddr = 0;
        /// <summary>
        /// Every register address below is computed from this on each access, so changing it
        /// redirects all later transfers; it must be set before the first one.
        /// </summary>
        public static uint SetBaseAddr
        {
            get { return _baseAddr; }
            set { _baseAddr = value; }
        }

        /// <summary>
        /// Offset 1 is skipped: status sits at base+0, control at base+2, and the rest follow one
        /// by one up to base+7.
        /// </summary>
        private static uint StatusRegAddr { get { return _baseAddr; } }
        private static uint CtrlRegAddr { get { return _baseAddr + 2; } }
        private static uint CmdRegAddr { get { return _baseAddr + 3; } }
        private static uint SlvRegAddr { get { return _baseAddr + 4; } }
        private static uint Data0RegAddr { get { return _baseAddr + 5; } }
        private static uint Data1RegAddr { get { return _baseAddr + 6; } }
        private static uint BlockDataRegAddr { get { return _baseAddr + 7; } }

        /// <summary>
        /// Each get or set goes straight to hardware through WinIOLib, so a compound assignment
        /// such as StatusReg |= x is one read followed by one write, not a single update.
        /// </summary>
        private static byte StatusReg
        {
            get
            {
                return WinIOLib.GetMemU8Val(StatusRegAddr);
            }
            set
            {
                WinIOLib.SetMemU8Val(StatusRegAddr, value);
            }
        }
        private static byte CtrlReg
        {
            get
            {
                return WinIOLib.GetMemU8Val(CtrlRegAddr);
            }
            set
            {
                WinIOLib.SetMemU8Val(CtrlRegAddr, value);
            }
        }
        private static byte CmdReg
        {
            get
            {
                return WinIOLib.GetMemU8Val(CmdRegAddr);
            }
            set
            {
                WinIOLib.SetMemU8Val(CmdRegAddr, value);
            }
        }
        private static byte SlvReg
        {
            get
            {
                return WinIOLib.GetMemU8Val(SlvRegAddr);
            }
            set
            {
                WinIOLib.SetMemU8Val(SlvRegAddr, value);
            }
        }
        private static byte Data0Reg
        {
            get
            {
                return WinIOLib.GetMemU8Val(Data0RegAddr);
            }
            set
            {
                WinIOLib.SetMemU8Val(Data0RegAddr, value);
            }
        }
        private static byte Data1Reg
        {
            get
            {
                return WinIOLib.GetMemU8Val(Data1RegAddr);
            }
            set
            {
                WinIOLib.SetMemU8Val(Data1RegAddr, value);
            }
        }
        private static byte BlockDataReg
        {
            get
            {
                return WinIOLib.GetMemU8Val(BlockDataRegAddr);
            }
            set
            {
                WinIOLib.SetMemU8Val(BlockDataRegAddr, value);
            }
        }

        /// <summary>
        /// Writes the whole status byte as 0x80, with every other bit zero; the three short
        /// WriteData overloads call it only after the finish bit is seen.
        /// </summary>
        private static void SetByteDoneStatus()
        {
            StatusReg = _BIT7;
        }

        /// <summary>
        /// Bit 0 of the status register. The setter reads the register, changes bit 0 and writes
        /// the result back, so the other bits are rewritten with the values just read.
        /// </summary>
        private static bool IsBusy
        {
            get
            {
                if ((StatusReg & _BIT0) == _BIT0)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (value == true)
                {
                    StatusReg |= _BIT0;
                }
                else
                {
                    StatusReg &= unchecked((byte)(~_BIT0));
                }
            }
        }

        /// <summary>
        /// Masks off the sign bit so the count stays in 0..Int32.MaxValue. Callers mask their
        /// difference the same way, so a wrap still gives the true elapsed time: start 0x7FFFFFFE
        /// and now 1 give (1 - 0x7FFFFFFE) &amp; 0x7FFFFFFF = 3.
        /// </summary>
        private static int GetTickCount()
        {
            return Environment.TickCount & Int32.MaxValue;
        }

        /// <summary>
        /// Returns true as soon as the busy bit is set, with a default short delay between reads;
        /// after ms milliseconds it returns one last reading, so a bit set right at the deadline
        /// still counts.
        /// </summary>
        private static bool CheckBusy(int ms)
        {
            int startTime = GetTickCount();

            while ((((GetTickCount() - startTime) & Int32.MaxValue) < ms))
            {
                if (IsBusy == true)
                {
                    return true;
                }
                WinIOLib.DelayUs();
            }
            return IsBusy;
        }

        /// <summary>
        /// Same polling as CheckBusy, but on status bit 1.
        /// </summary>
        private static bool CheckFinish(int ms)
        {
            int startTime = GetTickCount();

            while ((((GetTickCount() - startTime) & Int32.MaxValue) < ms))
            {
                if (IsFinishLastCmd == true)
                {
                    return true;
                }
                WinIOLib.DelayUs();
            }
            return IsFinishLastCmd;
        }
        private static bool IsFinishLastCmd
        {
            get
            {
                if ((StatusReg & _BIT1) == _BIT1)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (value == true)
                {
                    StatusReg |= _BIT1;
                }
                else
                {
                    StatusReg &= unchecked((byte)(~_BIT1));
                }

            }
        }

        /// <summary>
        /// Checked before every transfer: while bit 2 stays set, each WriteData returns false
        /// without touching the controller.
        /// </summary>
        private static bool IsDevErr()
        {
            if ((StatusReg & _BIT2) == _BIT2)
            {
                return true;
            }
            return false;
        }

        // write data to IIC for command byte 0x8
        public static bool WriteData(byte val)
        {
            if (IsDevErr() == true)
            {
                return false;
            }

            // Only the slave register is loaded; control value 0x40 starts a transfer with no
            // command or data byte.
            SlvReg = val;

            CtrlReg = _BIT6;

            if (CheckFinish(_finishTimeoutMs) == true)
            {
                SetByteDoneStatus();
                return true;
            }
            return false;
        }

        // write data to IIC for command byte 0x4
        public static bool WriteData(byte slvAddr, byte val)
        {
            if (IsDevErr() == true)
            {
                return false;
            }
            SlvReg = slvAddr;
            CmdReg = val;
            // 0x40 | 0x04 | 0x01 = 0x45; the single byte goes out through the command register.
            CtrlReg = (byte)(_BIT6 | _BIT2 | _BIT0);
            if (CheckFinish(_finishTimeoutMs) == true)
            {
                SetByteDoneStatus();
                return true;
            }
            return false;
        }

        //write data to IIC for command byte 0x2
        public static bool WriteData(byte slvAddr, byte offset, byte val)
        {
            if (IsDevErr() == true)
            {
                return false;
            }
            SlvReg = slvAddr;
            CmdReg = offset;
            Data0Reg = val;
            // 0x40 | 0x08 | 0x01 = 0x49: the command byte plus one data byte.
            CtrlReg = (byte)(_BIT6 | _BIT3 | _BIT0);
            if (CheckFinish(_finishTimeoutMs) == true)
            {
                SetByteDoneStatus();
                return true;
            }
            return false;
        }

        //write data to IIC for command byte 0x2
        public static bool WriteData(byte slvAddr, byte offset, byte val0, byte val1)
        {
            if (IsDevErr() == true)
            {
                return false;
            }
            SlvReg = slvAddr;
            CmdReg = offset;
            Data0Reg = val0;
            Data1Reg = val1;
            // 0x40 | 0x08 | 0x04 | 0x01 = 0x4D: the command byte plus two data bytes.
            CtrlReg = (byte)(_BIT6 | _BIT3 | _BIT2 | _BIT0);
            if (CheckFinish(_finishTimeoutMs) == true)
            {
                SetByteDoneStatus();
                return true;
            }
            return false;
        }

        //write data to IIC more than 3 byte
        public static bool WriteData(byte slvAddr, byte[] arr)
        {
            if (IsDevErr() == true)
            {
                return false;
            }
            if (arr == null)
            {
                return false;
            }
            int len = arr.Length;

            // One to three bytes map onto the fixed-size overloads, e.g. {0x10, 0xC0} becomes
            // command 0x10 with data 0xC0; only four or more bytes use block mode.
            switch (len)
            {
                case 0:
                    return false;
                case 1:
                    return WriteData(slvAddr, arr[0]);
                case 2:
                    return WriteData(slvAddr, arr[0], arr[1]);
                case 3:
                    return WriteData(slvAddr, arr[0], arr[1], arr[2]);
                default:
                    SlvReg = slvAddr;
                    // The command byte, then a block of the other bytes: its count goes in
                    // before the start, and its first byte in the block data register.
                    CmdReg = arr[0];
                    Data0Reg = (byte)(arr.Length - 1);
                    BlockDataReg = arr[1];
                    // 0x40 | 0x10 | 0x08 | 0x04 | 0x01 = 0x5D starts the block. For five bytes,
                    // the command is arr[0], the count is 4 and arr[1] is already loaded.
                    CtrlReg = (byte)(_BIT6 | _BIT4 | _BIT3 | _BIT2 | _BIT0);

                    // If the busy bit does not appear within 1 ms, the block is abandoned and the
                    // controller is left as it is.
                    if (CheckBusy(1) == false)
                    {
                        return false;
                    }

                    for (int i = 2; i < arr.Length; i++)
                    {

                        BlockDataReg = arr[i];
                        // Clearing the busy bit after loading the next byte hands that byte over;
                        // the wait then requires busy to return within 1 ms.
                        IsBusy = false;
                        if (CheckBusy(1) == false)
                        {
                            return false;
                        }

                    }
                    WinIOLib.DelayUs();
                    // Block mode ends with control value 0x02 and returns true without waiting for
                    // the finish bit or calling SetByteDoneStatus.
                    CtrlReg = _BIT1;
                    return true;
            }
        }
    }
}
