/*
 * Builds command packets for a device reached over I2C and sends them through an ISimI2CCtrl,
 * which InitI2CCtrl must supply before any other call. Debug commands go to one slave address and
 * build on each other. ReadReg and WriteReg send a write-command byte followed by bank and
 * address. DisableWritePortect chains many read-modify-write steps after entering debug and
 * single-step modes. A second family frames messages with a header, a length byte with its top bit
 * set and an XOR checksum, and reads back replies that IsDDCFormatOK can validate. SetDramData
 * splits a buffer into packets sent through WriteRegs.
 */
using System;
using System.Text;

namespace VELTERO
{
    public static class VelteroDebugCmd
    {
        private const byte _BIT0 = (1 << 0);//0x01
        private const byte _BIT1 = (1 << 1);//0x02
        private const byte _BIT2 = (1 << 2);//0x04
        private const byte _BIT3 = (1 << 3);//0x08
        private const byte _BIT4 = (1 << 4);//0x10
        private const byte _BIT5 = (1 << 5);//0x20
        private const byte _BIT6 = (1 << 6);//0x40
        private const byte _BIT7 = (1 << 7);//0x80

        private const byte _slvWrAddr = (0xB2);              //debug mode slave address
        private const byte _ispWrAddr = (0x92);             //isp mode slave address

        private const byte _wrCmd = (0x10);                  //write
        private const byte _rdCmd = (0x11);                  //read
        private const byte _endCmd = (0x12);                //end

        private const byte _ispExitCmd = (0x24);   //isp end command

        private static ISimI2CCtrl _i2cCtrl = null;

        /// <summary>
        /// Every other method calls through this field; until it is set, those calls dereference
        /// null.
        /// </summary>
        public static void InitI2CCtrl(ISimI2CCtrl i2cCtrl)
        {
            _i2cCtrl = i2cCtrl;
        }
        //---------------------------------------------
        //I2C command set
        //---------------------------------------------
        public static void EnterDebugMode()
        {
            // The five-byte opening sequence is followed by three one-byte commands in this fixed
            // order; no result is checked.
            byte[] data = new byte[] { (byte)'S', (byte)'E', (byte)'R', (byte)'D', (byte)'B' };
            _i2cCtrl.WriteData(_slvWrAddr, data);

            Wait8051();
            I2CUseBus();
            ReShape();
        }

        public static void EnterSingleStepMode()
        {
            // Both single-step commands are register writes of the form {write command, 0xC0,
            // 0xC1, value} and differ only in the value byte.
            byte[] data = new byte[] { _wrCmd, 0xC0, 0xC1, 0x53 };
            _i2cCtrl.WriteData(_slvWrAddr, data);
        }

        public static void ExitSingleStepMode()
        {
            byte[] data = new byte[] { _wrCmd, 0xC0, 0xC1, 0xFF };
            _i2cCtrl.WriteData(_slvWrAddr, data);
        }

        public static void ExitDebugMode()
        {
            byte[] data = new byte[] { 0x45 };
            _i2cCtrl.WriteData(_slvWrAddr, data);
        }

        public static void Wait8051()//0x37
        {
            byte[] data = new byte[] { 0x37 };
            _i2cCtrl.WriteData(_slvWrAddr, data);
        }

        public static void I2CUseBus()//0x35
        {
            byte[] data = new byte[] { 0x35 };
            _i2cCtrl.WriteData(_slvWrAddr, data);
        }

        public static void ReShape()       //0x71
        {
            byte[] data = new byte[] { 0x71 };
            _i2cCtrl.WriteData(_slvWrAddr, data);
        }

        /// <summary>
        /// Selects the register with a three-byte write, then reads one byte using 0xB3 as the
        /// prefix buffer. A failed read returns 0, which a caller cannot tell apart from a register
        /// holding 0.
        /// </summary>
        public static byte ReadReg(byte bank, byte addr)  //Register Read
        {
            byte[] wData = new byte[] { _wrCmd, bank, addr };
            _i2cCtrl.WriteData(_slvWrAddr, wData);

            byte[] preBuf = new byte[] { 0xB3 };
            byte[] retData = new byte[] { 0xB3 };

            if (_i2cCtrl.ReadData(retData, preBuf))
            {
                return retData[0];
            }

            return 0;
        }

        public static void WriteReg(byte bank, byte addr, byte data)     // Register Write
        {
            byte[] wData = new byte[] { _wrCmd, bank, addr, data };
            _i2cCtrl.WriteData(_slvWrAddr, wData);
        }
        /// <summary>
        /// Sends bank and address once, then all the data bytes in one transfer; three data bytes
        /// make the six-byte packet {0x10, bank, addr, d0, d1, d2}.
        /// </summary>
        public static void WriteRegs(byte bank, byte addr, byte[] data)
        {
            byte[] wData = new byte[3 + data.Length];

            wData[0] = _wrCmd;
            wData[1] = bank;
            wData[2] = addr;

            Array.Copy(data, 0, wData, 3, data.Length);
            _i2cCtrl.WriteData(_slvWrAddr, wData);
        }

        //--------------------------------------
        // Mst write protect function
        //-------------------------------------

        public static void DisableWritePortect()
        {
            // Debug and single-step modes are entered first. Each later step reads its register
            // fresh, changes only the named bits and writes it back, so the other bits keep their
            // current values.
            EnterDebugMode();
            EnterSingleStepMode();

            byte ucReg = ReadReg(0x00, 0x63); //bring-up lock 
            ucReg |= _BIT4;
            WriteReg(0x00, 0x63, ucReg);

            ucReg = ReadReg(0x1B, 0x3C); //set 0x1B 3C b6 = 0
            ucReg &= unchecked((byte)~_BIT6);
            WriteReg(0x1B, 0x3C, ucReg);

            ucReg = ReadReg(0x1B, 0x3A); //set 0x1B 3A b6 = 1
            ucReg |= _BIT6;
            WriteReg(0x1B, 0x3A, ucReg);

            ucReg = ReadReg(0x1B, 0x28); //set 0x1B 28 b5 and b3 = 0
            ucReg &= unchecked((byte)~(_BIT5 | _BIT3));
            WriteReg(0x1B, 0x28, ucReg);

            ucReg = ReadReg(0x1B, 0x26); //set 0x1B 26 b5 and b3 = 1
            ucReg |= _BIT5 | _BIT3;
            WriteReg(0x1B, 0x26, ucReg);

            // The register is read again rather than reusing the value written two steps earlier,
            // so each change starts from the device's current contents.
            ucReg = ReadReg(0x1B, 0x26); //set 0x1B 26 b0 = 1
            ucReg |= _BIT0;
            WriteReg(0x1B, 0x26, ucReg);

            ucReg = ReadReg(0x1B, 0x28); //set 0x1B 28 b0 = 0
            ucReg &= unchecked((byte)~(_BIT0));
            WriteReg(0x1B, 0x28, ucReg);

            ucReg = ReadReg(0x02, 0x01); //set 0x02 01 b7 = 0
            ucReg &= unchecked((byte)~_BIT7);
            WriteReg(0x02, 0x01, ucReg);

            ucReg = ReadReg(0x02, 0x00); //set 0x02 00 b7 = 1
            ucReg |= _BIT7;
            WriteReg(0x02, 0x00, ucReg);

            ucReg = ReadReg(0x1B, 0x26); //set 0x1B 26 b2 and b1 = 1
            ucReg |= _BIT1 | _BIT2;
            WriteReg(0x1B, 0x26, ucReg);

            ucReg = ReadReg(0x1B, 0x28); //set 0x1B 28 b2 and b1 = 0
            ucReg &= unchecked((byte)~(_BIT2 | _BIT1));
            WriteReg(0x1B, 0x28, ucReg);

            ucReg = ReadReg(0x02, 0x02); //set 0x02 02 b0 = 1
            ucReg |= _BIT0;
            WriteReg(0x02, 0x02, ucReg);

            ucReg = ReadReg(0x02, 0x03); //set 0x02 03 b0 = 0
            ucReg &= unchecked((byte)~(_BIT0));
            WriteReg(0x02, 0x03, ucReg);

            ucReg = ReadReg(0x02, 0x26); //set 0x02 26 b0 = 1
            ucReg |= _BIT0;
            WriteReg(0x02, 0x26, ucReg);

            ucReg = ReadReg(0x02, 0x28); //set 0x02 28 b0 = 0
            ucReg &= unchecked((byte)~_BIT0);
            WriteReg(0x02, 0x28, ucReg);
        }


        /// <summary>
        /// Optionally runs the whole write-protect sequence first, then waits the default delay (-1
        /// selects _dftI2CDlyTime) before sending the five-byte start sequence to the ISP address.
        /// </summary>
        public static void EnterISPMode(bool IsDisableWriteProtect = false)
        {
            if (IsDisableWriteProtect)
            {
                DisableWritePortect();
            }

            WinIOLib.DelayUs(-1);

            byte[] data = new byte[] { (byte)'M', (byte)'S', (byte)'T', (byte)'A', (byte)'R' };
            _i2cCtrl.WriteData(_ispWrAddr, data);
        }

        /// <summary>
        /// Frames data as {0x6E, 0x51, length | 0x80, data..., checksum}, where the checksum is the
        /// XOR of every byte before it; data {0x01, 0xC9} gives length byte 0x82 and six bytes in
        /// all. It uses the WriteData overload that takes no slave address.
        /// </summary>
        public static bool DDC_Write(byte[] data)
        {
            byte chk = 0;
            byte[] new_data = new byte[data.Length + 4];

            new_data[0] = 0x6E;
            new_data[1] = 0x51;
            new_data[2] = (byte)(data.Length | 0x80);
            Array.Copy(data, 0, new_data, 3, data.Length);       //new_data[3] = data[0]; and move data to new_data


            for (int i = 0; i < new_data.Length - 1; i++)
            {
                chk ^= new_data[i];
            }
            new_data[new_data.Length - 1] = chk;

            return _i2cCtrl.WriteData(new_data);
        }

        /// <summary>
        /// Sends the request, waits delayTime microseconds, then reads recvLen bytes with 0x6F as
        /// the prefix. The reply is kept only if it starts with 0x6E and its second byte exceeds
        /// 0x80; otherwise, as on a failed write or read, null is returned.
        /// </summary>
        public static byte[] DDC_Read(byte[] data, int recvLen, int delayTime = 1000)
        {
            if (!DDC_Write(data))
            {
                return null;
            }

            WinIOLib.DelayUs(delayTime);

            byte[] preBuf = new byte[] { 0x6F };
            byte[] retData = new byte[recvLen];
            if (_i2cCtrl.ReadData(retData, preBuf))
            {
                if (retData[0] == 0x6E && retData[1] > 0x80)
                {
                    return retData;
                }
                return null;
            }

            return null;
        }

        /// <summary>
        /// XOR of the bytes from startIdx to the end; an empty range gives 0.
        /// </summary>
        private static byte CalCheckSum(byte[] data, int startIdx = 0)
        {
            byte cs = 0x00;
            for (int i = startIdx; i < data.Length; i++)
            {
                cs ^= data[i];
            }
            return cs;
        }

        /// <summary>
        /// Sends data in 32-byte chunks framed as {0xCC, 0x20, offset, 32 bytes}. After each chunk
        /// it waits 100 ms and asks for the device's checksum. A match advances 32 bytes and resets
        /// failCount, a mismatch resends the same chunk, and five mismatches in a row end the loop.
        /// </summary>
        public static bool DDC_WriteEDID(byte[] data)
        {

            int failCount = 0;
            int finish = 0;
            byte chk = 0;
            byte retchk;
            byte[] new_data = new byte[35];

            new_data[0] = 0xCC;
            new_data[1] = 0x20;

            while (finish < data.Length && failCount < 5)
            {
                new_data[2] = (byte)(finish);
                Array.Copy(data, finish, new_data, 3, 0x20);       //new_data[3] = data[0];
                // The expected value covers only the 32 payload bytes at indexes 3 to 34, not the
                // header.
                chk = CalCheckSum(new_data, 3);
                DDC_Write(new_data);
                WinIOLib.DelayMs(100);

                retchk = DDC_ReadChkSum();
                if (chk != retchk)
                {
                    failCount++;
                    continue;
                }
                failCount = 0;
                finish += 0x20;
            }
            // True only when the last chunk matched and every byte was sent; an empty array never
            // enters the loop and returns true.
            if (failCount == 0 && finish == data.Length)
            {
                return true;
            }
            else
                return false;

        }


        /// <summary>
        /// Returns the third byte of a five-byte reply only when the length byte, with its top bit
        /// masked off, is 2. Every failure gives 0, the same as a real checksum of 0.
        /// </summary>
        public static byte DDC_ReadChkSum()
        {
            byte[] preBuf = new byte[] { 0xCC, 0x8E };
            byte[] readChkSum = DDC_Read(preBuf, 5, 1000);
            if (readChkSum == null)
            {
                return 0;
            }

            if ((readChkSum[1] & 0x7F) == 0x02)
            {
                return readChkSum[2];
            }
            else
                return 0;
        }

        /// <summary>
        /// Formats bytes 8 and 9 of an 11-byte reply whose masked length is 8 as major.minor, with
        /// the minor padded to two digits: 1 and 5 give "1.05". Another length gives "0.00", and no
        /// reply gives an empty string.
        /// </summary>
        public static string DDC_FWVersion()
        {
            byte[] preBuf = new byte[] { 0x01, 0xC9 };
            byte[] FWVersion = DDC_Read(preBuf, 11, 1000);
            byte minorVersion = 0x00, majorVersion = 0x00;
            if (FWVersion == null)
            {
                return "";
            }

            if ((FWVersion[1] & 0x7F) == 0x08)
            {
                minorVersion = FWVersion[9];
                majorVersion = FWVersion[8];
            }

            return majorVersion.ToString() + "." + minorVersion.ToString("D2");
        }

        /// <summary>
        /// The name length is the length byte minus 0x80 minus one, read right after the length
        /// byte, so 0x86 yields five ASCII characters. Any exception, including one from a null
        /// reply, gives an empty string.
        /// </summary>
        public static string DDC_PanelName()
        {
            try
            {
                int slaveAddrIndex = 0, lengthIndex = 0, checkSumIndex = 0;
                string DDCPanelName = "";
                byte[] preBuf = new byte[] { 0xCC, 0xDF };
                byte[] readDDCPanelName = DDC_Read(preBuf, 59, 1000);

                if (IsDDCFormatOK(readDDCPanelName, ref slaveAddrIndex, ref lengthIndex, ref checkSumIndex))
                {
                    int nameLength = readDDCPanelName[lengthIndex] - 128;

                    nameLength--;
                    if (nameLength != 0)
                    {
                        byte[] PanelName = new byte[nameLength];
                        Array.Copy(readDDCPanelName, lengthIndex + 1, PanelName, 0, nameLength);
                        DDCPanelName = Encoding.ASCII.GetString(PanelName, 0, nameLength);
                    }
                }
                return DDCPanelName;
            }
            catch (Exception)
            {
                return "";
            }
        }

        //records the latest index for slaveAddrIndex, lengthIndex, checkSumIndex
        public static bool IsDDCFormatOK(byte[] ddc, ref int slaveAddrIndex, ref int lengthIndex, ref int checkSumIndex)
        {
            int slaveAddrIdx = -1;
            int lengthIdx = -1, checkSumIdx = -1;

            // searching  slave address & value length data 
            for (int i = 0; i < ddc.Length; i++)
            {
                if (ddc[i] == 0x6e)                  //receiver address
                {
                    slaveAddrIdx = i;
                    if ((slaveAddrIdx + 1) < ddc.Length && ddc[slaveAddrIdx + 1] > 0x80)
                    {
                        lengthIdx = slaveAddrIdx + 1;
                        int length = lengthIdx + (ddc[slaveAddrIdx + 1] - 0x80);

                        if ((length + 1) < ddc.Length)
                        {
                            checkSumIdx = length + 1;
                            break;
                        }
                    }
                }
            }
            if (slaveAddrIdx == -1 || lengthIdx == -1 || checkSumIdx == -1)
            {
                return false;
            }
            if ((checkSumIdx - lengthIdx) <= 0 || (lengthIdx - slaveAddrIdx) <= 0 || (checkSumIdx - slaveAddrIdx) <= 0)
            {
                return false;
            }

            //Cal checksume
            byte checksum = 0;
            for (int iloop = slaveAddrIdx; iloop < checkSumIdx; iloop++)
            {
                checksum = (byte)(checksum ^ ddc[iloop]);
            }
            checksum = (byte)(checksum ^ 0x50);
            if (checksum == ddc[checkSumIdx])
            {
                slaveAddrIndex = slaveAddrIdx;
                lengthIndex = lengthIdx;
                checkSumIndex = checkSumIdx;
                return true;
            }
            else
                return false;
        }



        /// <summary>
        /// Sends len bytes from pData in packets of at most pktLen bytes; len 70 with pktLen 32
        /// gives 32, 32 and 6. Each packet is written through WriteRegs at 0xF000 plus the low 12
        /// bits of addr, computed once before the loop.
        /// </summary>
        public static void SetDramData(int addr, byte[] pData, int len, int pktLen)
        {
            int tAddr = addr;
            int offset = (0xF000 | ((addr) & 0xFFF));
            byte[] temp = new byte[pktLen];

            int baseAddr = tAddr / pktLen;
            int toSend = len;
            int send = 0;
            int arrayOffset = 0;
            while (toSend > 0)
            {
                if (toSend > pktLen)
                {
                    send = pktLen;
                }
                else
                {
                    send = toSend;
                }
                // At each 4 KiB boundary of the running address, the bank 0x2B registers get a
                // start address counted in packets. tAddr 0x2000 with pktLen 32 gives 0x100, sent
                // low byte first as 0x00, 0x01, 0x00. If addr does not start on a boundary, the
                // first packets go out without this setup.
                if ((tAddr & 0x0FFF) == 0)
                {
                    WriteReg(0x00, 0x00, 0x00);
                    // Program 0x2B Bank
                    WriteReg(0x2B, 0xCB, 0x40);
                    WriteReg(0x2B, 0xCA, 0x3C);

                    baseAddr = tAddr / pktLen;
                    // Program Start Address
                    WriteReg(0x2B, 0xCC, (byte)(baseAddr & 0xFF));
                    WriteReg(0x2B, 0xCD, (byte)(baseAddr >> 8));
                    WriteReg(0x2B, 0xCE, (byte)(baseAddr >> 16));
                }

                // The last packet may be short; it carries only its own bytes.
                Array.Resize(ref temp, send);
                Array.Copy(pData, arrayOffset, temp, 0, send);

                WriteRegs((byte)(offset >> 8), (byte)(offset & 0xFF), temp);


                toSend -= send;
                arrayOffset += send;
                tAddr += send;


            }
        }
    }
}
