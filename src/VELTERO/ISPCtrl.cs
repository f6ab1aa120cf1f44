/*
 * Drives in-system programming of an SPI flash through an I2C bridge. Each SPI command is wrapped
 * in a write frame that starts with a prefix byte, and replies are fetched back from a separate
 * read address. The part is identified by its ID bytes, which are matched against a catalog
 * deserialized from FlashList.xml. The match is kept in shared detection state, and the Flash
 * property and the status, erase and program steps read size, brand and timing from it. A
 * programming run loads an image with InitBinaryFile, which also sets the shared program size,
 * then sets the start address and erases, programs and verifies that range, reporting progress
 * through an installed callback; InitI2CCtrl must run before any bus access.
 */
using XMLSerialization;
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;


namespace VELTERO
{
    /// <summary>
    /// All state is static and shared by every caller: the bus object, the catalog, the detection
    /// result, the loaded image size and the start address persist between calls.
    /// </summary>
    public static class ISPCtrl
    {
        #region FlashType
        /// <summary>
        /// ID byte values compared with bytes read from the chip; _PM25LD020, cEON_READ_ID and the
        /// GD model and device constants take part in detection below, and one byte can name parts
        /// of different series, e.g. 0x14 for both cWinb25X80 and cWinb25Q80, which differ in the
        /// memory type byte.
        /// </summary>
        private const byte _PMC_ManufactureID_0 = 0x7F;
        private const byte _PMC_ManufactureID_1 = 0x9D;
        private const byte _PM25LD020 = 0x22;

        // EON
        private const byte cEON_ManufactureID = 0x1C;
        private const byte cEON_READ_ID = 0x90;
        private const byte cEON_EN25B05 = 0x05;
        private const byte cEON_EN25B10T = 0x40;
        private const byte cEON_EN25B10B = 0x30;
        private const byte cEON_EN25B20B = 0x31;
        private const byte cEON_EN25F20 = 0x11;
        private const byte cEON_EN25B20T = 0x41;
        private const byte cEON_EN25B40B = 0x32;
        private const byte cEON_EN25B40T = 0x42;
        private const byte cEON_EN25P40 = 0x12;

        private const byte cEON_MemTypeQ = 0x30; // 30B
        private const byte cEON_MemTypeF = 0x31; // 31F
        private const byte cEON_MemTypeS = 0x38; // 38S

        private const byte cEON_MemCap05 = 0x10;
        private const byte cEON_MemCap10 = 0x11;
        private const byte cEON_MemCap20 = 0x12;
        private const byte cEON_MemCap40 = 0x13;
        private const byte cEON_MemCap80 = 0x14;
        private const byte cEON_MemCap16 = 0x15;
        private const byte cEON_MemCap32 = 0x16;
        private const byte cEON_MemCap64 = 0x17;
        private const byte cEON_MemCap128 = 0x18;

        // Winbond
        private const byte cWinboard_ManufactureID = 0xEF;
        private const byte cWinboard_W25P10 = 0x10;
        private const byte cWinboard_W25P20 = 0x11;
        private const byte cWinboard_W25P40 = 0x12;

        private const byte cWinbMemoryXType = 0x30;  //'0' (30h) - X-series
        private const byte cWinbMemoryQType = 0x40;  //'@' (40h) - Q-series

        private const byte cWinb25X10 = 0x11;
        private const byte cWinb25X20 = 0x12;
        private const byte cWinb25X40 = 0x13;
        private const byte cWinb25X80 = 0x14;
        private const byte cWinb25X16 = 0x15;
        private const byte cWinb25X32 = 0x16;
        private const byte cWinb25X64 = 0x17;

        private const byte cWinb25Q80 = 0x14;
        private const byte cWinb25Q16 = 0x15;
        private const byte cWinb25Q32 = 0x16;
        private const byte cWinb25Q64 = 0x17;
        private const byte cWinb25Q128 = 0x18;

        // GD
        private const byte cGD_ManufactureID = 0xC8;
        private const byte cGD_DeviceTypeQ = 0x40;
        private const byte cGD_DeviceTypeM = 0x41;
        private const byte cGD_GD25M32 = 0x16;
        private const byte cGD_GD25M16 = 0x15;
        private const byte cGD_GD25M80 = 0x14;
        private const byte cGD_GD25M41 = 0x13;
        private const byte cGD_GD25M21 = 0x12;
        private const byte cGD_GD25Q32 = 0x16;
        private const byte cGD_GD25Q16 = 0x15;
        private const byte cGD_GD25Q80 = 0x14;
        private const byte cGD_GD25Q40 = 0x13;
        private const byte cGD_GD25Q20 = 0x12;
        private const byte cGD_GD25Q10 = 0x11;

        /// <summary>
        /// Detection result written by the Find methods and read by SPI_Read_ID and Flash.
        /// DeviceClass equal to UNKONWN_DEVICE means no part matched, and DeviceIndex then holds
        /// the catalog count, which is not a valid index.
        /// </summary>
        private static MhwISPConfig _currentDetect;

        /// <summary>
        /// Sentinel for no detected part; 0xFFFF lies outside the byte range of any device ID, so
        /// it cannot equal a matched dev_id.
        /// </summary>
        public const int UNKONWN_DEVICE = 0xFFFF;
        #endregion

        #region I2C command
        /// <summary>
        /// Bus object used by every transfer; it stays null until InitI2CCtrl runs, so any command
        /// issued before that throws.
        /// </summary>
        static ISimI2CCtrl _i2cCtrl = null;

        // I2C command
        const byte _ispWrAddr = 0x92;
        /// <summary>
        /// The read address differs from the write address 0x92 only in the low bit, following the
        /// I2C read/write bit convention; command replies are fetched from it.
        /// </summary>
        const byte _ispRdAddr = 0x93;

        const byte _ispExitCmd = 0x24;

        // General command
        const byte _wrCmd = 0x10;
        /// <summary>
        /// _wrCmd starts a frame whose remaining bytes are the SPI command, _rdCmd asks for the
        /// reply to be readied, and _endCmd closes the transaction.
        /// </summary>
        const byte _rdCmd = 0x11;
        const byte _endCmd = 0x12;

        const byte _wrEnCmd = 0x06;
        const byte _wrDsCmd = 0x04;

        const byte cReadStatus = 0x05;
        const byte cWriteStatus = 0x01;

        const byte _verifyCmd = 0x03;
        const byte cFastRead = 0x0B;
        // Page program
        const byte _pageWrCmd = 0x02;

        const byte _pmcSectorEraseCmd = 0xD7;
        const byte _sectorEraseCmd = 0x20;
        const byte _blockEraseCmd = 0xD8;
        const byte cChipErase_P = 0xC7;

        const byte cDummyData = 0xFF;
        private const byte _wrStatusCmd = 0x01;

        /// <summary>
        /// Erase units: ISP_Erase falls back to the 4 KiB sector erase for any tail shorter than a
        /// 64 KiB block.
        /// </summary>
        private const int _sectorSize = 0x1000;
        private const int _blockSize = 0x10000;

        /// <summary>
        /// Chunk length of each read-back in ISP_Verify; the 4 KiB rounding in InitBinaryFile makes
        /// _progSize a multiple of it.
        /// </summary>
        private const int _verifySize = 0x400;
        #endregion

        #region Interface I2C
        /// <summary>
        /// Progress callback called with total, done and a message; while it is null, reporting is
        /// skipped.
        /// </summary>
        public static delReportProgress _rptProgHandler = null;
        /// <summary>
        /// Must be called before any command, because every transfer goes through the stored
        /// object.
        /// </summary>
        public static void InitI2CCtrl(ISimI2CCtrl i2cCtrl)
        {
            _i2cCtrl = i2cCtrl;
        }
        public static void Install(delReportProgress handler)
        {
            _rptProgHandler = handler;
        }

        #endregion

        #region Private function of progress
        static void UpdateProgress(int total, int done, string msg)
        {
            if (_rptProgHandler == null)
                return;
            _rptProgHandler(total, done, msg);
        }

        /// <summary>
        /// Converts KiB to a count of 4 KiB sectors by integer division, e.g. 512 gives 128 and 6
        /// gives 1, dropping any partial sector.
        /// </summary>
        static ushort GetNumOfSector(int sizeK) // sizeK is 1024 bytes
        {
            return (ushort)(sizeK / 4);
        }

        #endregion

        #region INI file

        public static string GetCurrentDirectory()
        {
            string str = Assembly.GetExecutingAssembly().CodeBase;
            str = str.Replace("file:///", "");
            int idx = Math.Max(str.LastIndexOf('\\'), str.LastIndexOf('/'));
            str = str.Remove(idx + 1);
            return str;
        }

        public static FlashXML _flashXML = new FlashXML();
        /// <summary>
        /// The list is cleared before loading, so when deserializing throws, the error is shown in
        /// a message box and the catalog stays empty, and every later lookup finds no match.
        /// </summary>
        public static void InitFlashType()
        {
            _flashXML.FlashList.Clear();
            try
            {
                _flashXML = XMLSerializerEx.DeSerialize<FlashXML>(GetCurrentDirectory() + "FlashList.xml", null);

            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        #endregion


        /// <summary>
        /// Root of the XML catalog; the code below reads the ID bytes, lookup command, brand,
        /// DeviceSize and TakeTime values of each FLASHTYPE entry.
        /// </summary>
        public class FlashXML
        {
            private List<FLASHTYPE> _flashList = new List<FLASHTYPE>();
            public List<FLASHTYPE>FlashList { get { return _flashList; } set { _flashList = value; } }
        }

        #region ISP Low-level command (SPI)
        /// <summary>
        /// Closes the transaction opened by a command frame; read sequences send it only after the
        /// reply has been collected.
        /// </summary>
        public static void ISP_EndCmd()
        {
            byte[] data = { _endCmd };
            _i2cCtrl.WriteData(_ispWrAddr, data);
        }

        /// <summary>
        /// Sends the exit byte as a bare frame without the _wrCmd prefix, then closes the
        /// transaction.
        /// </summary>
        public static void ISP_Exit()
        {
            byte[] data = { _ispExitCmd };
            _i2cCtrl.WriteData(_ispWrAddr, data);
            ISP_EndCmd();
        }

        /// <summary>
        /// Builds one frame of _wrCmd followed by the given bytes, e.g. {0x06} goes out as {_wrCmd,
        /// 0x06}, and closes it, so each call carries one complete SPI command.
        /// </summary>
        public static void ISP_WriteData(byte[] data)
        {
            byte[] buf = new byte[] { _wrCmd };
            byte[] allData = new byte[buf.Length + data.Length];

            for (int i = 0; i < buf.Length; i++)
            {
                allData[i] = buf[i];
            }

            for (int i = 0; i < data.Length; i++)
            {
                allData[i + buf.Length] = data[i];
            }

            _i2cCtrl.WriteData(_ispWrAddr, allData);
            ISP_EndCmd();
        }

        public static void ISP_WriteEnable()
        {
            byte[] data = { _wrEnCmd };
            ISP_WriteData(data);
        }

        public static void ISP_WriteDisable()
        {
            byte[] data = { _wrDsCmd };
            ISP_WriteData(data);
        }

        /// <summary>
        /// Frames the status-register write opcode with the new value; ISP_WriteStatus and
        /// ISP_ClearStatus send a write enable first.
        /// </summary>
        public static void ISP_WriteStatus1(byte status)
        {
            byte[] data = { cWriteStatus, status };
            ISP_WriteData(data);
        }

        /// <summary>
        /// Sends four single-byte frames that alternate 0xC3 and 0xA5, reusing one buffer;
        /// ISP_WriteStatus puts this between two status writes for MXIC parts.
        /// </summary>
        public static void ISP_MXIC_WriteStatus()
        {
            //0x Mxic. Status W+Enahnce
            byte[] data = { 0xC3 };
            ISP_WriteData(data);
            data[0] = 0xA5;
            ISP_WriteData(data);
            data[0] = 0xC3;
            ISP_WriteData(data);
            data[0] = 0xA5;
            ISP_WriteData(data);
        }

        /// <summary>
        /// Writes zero to the status register twice, each time after a write enable, and issues one
        /// more write enable at the end.
        /// </summary>
        public static void ISP_ClearStatus()
        {
            ISP_WriteEnable();
            ISP_WriteStatus1(0x00);

            ISP_WriteEnable();
            ISP_WriteStatus1(0x00);

            ISP_WriteEnable();
        }

        /// <summary>
        /// The brand and the wait count come from Flash, so detection should run before this call.
        /// </summary>
        public static void ISP_WriteStatus(byte status)
        {
            ISP_WriteEnable();

            // MXIC 25L compatible
            if (Flash.BrandIndex == (byte)MBrandNameType.SFB_MXIC)
            {
                // MXIC path: writes the status, sends the four-frame sequence, then enables writes
                // again and repeats the same status write.
                ISP_WriteStatus1(status);
                ISP_MXIC_WriteStatus();
                ISP_WriteEnable();
                ISP_WriteStatus1(status);
            }
            else
            {
                ISP_WriteStatus1(status);
            }

            ISP_WriteDisable();
            // Waits for the busy bit to clear, polling at most Flash.TakeTime.WriteStatusRegiser
            // times.
            ISP_IsBusy(Flash.TakeTime.WriteStatusRegiser);
        }

        #endregion

        #region ISP SPI Flash
        /// <summary>
        /// Searches linearly for the entry whose manufacturer, memory type and device ID all equal
        /// the three JEDEC bytes. _currentDetect is reset to not-found first, so a miss leaves
        /// BrandName at SFB_Max and DeviceClass at UNKONWN_DEVICE; the return value is the index
        /// where the loop stopped.
        /// </summary>
        public static byte JEDEC_FindFlashType(byte manufacture_id, byte type_id, byte dev_id)
        {
            byte i;
            _currentDetect.BrandName = (byte)MBrandNameType.SFB_Max;
            _currentDetect.DeviceIndex = _flashXML.FlashList.Count;
            _currentDetect.DeviceClass = UNKONWN_DEVICE;

            for (i = 0; i < _flashXML.FlashList.Count; i++)
            {
                if (_flashXML.FlashList[i].ManufatureID == manufacture_id && _flashXML.FlashList[i].DeviceType == type_id && _flashXML.FlashList[i].DeviceID == dev_id)
                {
                    _currentDetect.BrandName = _flashXML.FlashList[i].BrandIndex;
                    _currentDetect.DeviceIndex = i;
                    _currentDetect.DeviceClass = dev_id;
                    break;
                }
            }

            return i;
        }

        /// <summary>
        /// Matches on lookup command and manufacturer, then on device ID. Any entry with the same
        /// command and manufacturer sets BrandName, so a known brand with an unlisted part ends
        /// with BrandName set but DeviceClass still UNKONWN_DEVICE; SPI_ReadID_SST_PMC tests the
        /// first field and SPI_ReadID_Winbond the second before trying a fallback.
        /// </summary>
        public static byte FindFlashType(byte Command, byte brand_id, byte dev_id)
        {
            byte i;
            _currentDetect.BrandName = (byte)MBrandNameType.SFB_Max;
            _currentDetect.DeviceIndex = _flashXML.FlashList.Count;
            _currentDetect.DeviceClass = UNKONWN_DEVICE;

            for (i = 0; i < _flashXML.FlashList.Count; i++)
            {
                if (_flashXML.FlashList[i].Command == Command && _flashXML.FlashList[i].ManufatureID == brand_id)
                {
                    _currentDetect.BrandName = _flashXML.FlashList[i].BrandIndex;

                    if (_flashXML.FlashList[i].DeviceID == dev_id)
                    {
                        _currentDetect.DeviceIndex = i;
                        _currentDetect.DeviceClass = dev_id;
                        break;
                    }
                }
            }

            return i;
        }

        /// <summary>
        /// Set by FindGDFlashType for GD M-series parts: the flag, plus a status length of 16 for
        /// the M41 device ID or 8 for M21.
        /// </summary>
        private static bool _IsGDShieldMode = false;
        private static byte _GDFlashStatusLen = 8;
        private static byte[] _GDFlashStatus = new byte[16];
        /// <summary>
        /// Same search as FindFlashType plus GD rules keyed on the memory type byte. For Q-series
        /// parts other than the Q10 ID, the selected entry lies five places after the match, e.g. a
        /// match at index 20 selects 25, so Flash needs the catalog to hold entries at that offset.
        /// </summary>
        private static byte FindGDFlashType(byte Command, byte brand_id, byte model_id, byte dev_id)
        {
            _currentDetect.BrandName = (byte)MBrandNameType.SFB_Max;
            _currentDetect.DeviceIndex = _flashXML.FlashList.Count;
            _currentDetect.DeviceClass = UNKONWN_DEVICE;

            byte i;
            for (i = 0; i < _flashXML.FlashList.Count; i++)
            {
                if (_flashXML.FlashList[i].Command == Command && _flashXML.FlashList[i].ManufatureID == brand_id)
                {
                    _currentDetect.BrandName = _flashXML.FlashList[i].BrandIndex;

                    if (_flashXML.FlashList[i].DeviceID == dev_id)
                    {
                        _currentDetect.DeviceIndex = i;
                        _currentDetect.DeviceClass = dev_id;

                        if (model_id == cGD_DeviceTypeQ && dev_id != cGD_GD25Q10)
                        {
                            _currentDetect.DeviceIndex = (byte)(i + 5);
                            _currentDetect.DeviceClass = dev_id;
                        }

                        if (model_id == cGD_DeviceTypeM && dev_id == cGD_GD25M41)
                        {
                            _IsGDShieldMode = true;
                            _GDFlashStatusLen = 16;
                        }

                        if (model_id == cGD_DeviceTypeM && (dev_id == cGD_GD25M21))
                        {
                            _IsGDShieldMode = true;
                            _GDFlashStatusLen = 8;
                        }
                        break;
                    }
                }
            }

            return i;
        }

        #region I2C ctrl
        /// <summary>
        /// Thin wrappers over the bus object for the bit-level ID reads and ISP_Uplad, which send
        /// start, byte and stop conditions one by one.
        /// </summary>
        private static void i2c_Start()
        {
            _i2cCtrl.I2C_Start();
        }

        private static void i2c_SendByte(byte data)
        {
            _i2cCtrl.I2C_SendByte(data);
        }
        private static void i2c_Stop()
        {
            _i2cCtrl.I2C_Stop();
        }

        /// <summary>
        /// The default of -1 is passed unchanged to WinIOLib.DelayUs.
        /// </summary>
        private static void i2c_Delay(int us = -1)
        {
            WinIOLib.DelayUs(us);
        }

        /// <summary>
        /// IsAck true acknowledges the byte so that the sender continues; the last byte of each
        /// read is received with false to end it.
        /// </summary>
        private static byte i2c_ReceiveByte(bool IsAck)
        {
           return _i2cCtrl.I2C_RecvByte(IsAck);
        }
        #endregion

        /// <summary>
        /// JEDEC ID read: sends 0x9F in a write frame, requests the reply, then reads three bytes
        /// (manufacturer, memory type, capacity) into ids, which must have room for three. The
        /// transaction is closed only after the read.
        /// </summary>
        static void JEDEC_Standard_ReadID(byte[] ids)
        {
            byte[] data = { _wrCmd, 0x9F };
            _i2cCtrl.WriteData(_ispWrAddr, data);

            byte[] cmd = { _rdCmd };
            _i2cCtrl.WriteData(_ispWrAddr, cmd);

            byte[] readBuf = new byte[3];
            cmd[0] = _ispRdAddr;
            _i2cCtrl.ReadData(readBuf, cmd);

            ids[0] = readBuf[0];
            ids[1] = readBuf[1];
            ids[2] = readBuf[2];

            ISP_EndCmd();
        }

        /// <summary>
        /// Sends 0xAB followed by three zero bytes and reads two bytes as manufacturer and device
        /// ID, looked up under command 0xAB. If not even the brand matched, it reads three bytes
        /// after 0x9F, stores the first as device ID and the second as manufacturer, and repeats
        /// the lookup only when the third byte equals _PM25LD020.
        /// </summary>
        static void SPI_ReadID_SST_PMC()
        {
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_wrCmd);
            i2c_SendByte(0xAB);
            i2c_SendByte(0);
            i2c_SendByte(0);
            i2c_SendByte(0);
            i2c_Stop();
            i2c_Delay();

            // Read
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_rdCmd);
            i2c_Stop();

            i2c_Start();
            i2c_SendByte(_ispRdAddr);
            byte manufacture_id = i2c_ReceiveByte(true);
            byte flash_id = i2c_ReceiveByte(false);
            i2c_Stop();
            ISP_EndCmd();

            FindFlashType(0xAB, manufacture_id, flash_id);

            if (_currentDetect.BrandName == (byte)MBrandNameType.SFB_Max)
            {
                i2c_Start();
                i2c_SendByte(_ispWrAddr);
                i2c_SendByte(_wrCmd);
                i2c_SendByte(0x9F);
                i2c_Stop();
                i2c_Delay();

                // Read
                i2c_Start();
                i2c_SendByte(_ispWrAddr);
                i2c_SendByte(_rdCmd);
                i2c_Stop();

                i2c_Start();
                i2c_SendByte(_ispRdAddr);
                flash_id = i2c_ReceiveByte(true);
                manufacture_id = i2c_ReceiveByte(true);
                byte command = i2c_ReceiveByte(false);
                i2c_Stop();
                ISP_EndCmd();

                if (command == _PM25LD020)
                    FindFlashType(0xAB, manufacture_id, flash_id);
            }
        }

        /// <summary>
        /// Sends cEON_READ_ID followed by three zero bytes, waits 1000 µs, reads manufacturer and
        /// device ID, and looks them up under that command.
        /// </summary>
        static void SPI_ReadID_Eon()
        {
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_wrCmd);
            i2c_SendByte(cEON_READ_ID);
            i2c_SendByte(0);
            i2c_SendByte(0);
            i2c_SendByte(0);
            i2c_Stop();
            i2c_Delay(1000);

            // Read
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_rdCmd);
            i2c_Stop();
            i2c_Delay();

            i2c_Start();
            i2c_SendByte(_ispRdAddr);
            byte manufacture_id = i2c_ReceiveByte(true);
            byte flash_id = i2c_ReceiveByte(false);
            i2c_Stop();
            ISP_EndCmd();

            FindFlashType(cEON_READ_ID, manufacture_id, flash_id);
        }

        /// <summary>
        /// Reads three bytes after 0x9F. A GD manufacturer byte sends the memory type byte on to
        /// FindGDFlashType; any other manufacturer is matched on manufacturer and device ID, and
        /// the memory type is ignored.
        /// </summary>
        static void SPI_ReadID_MXIC()
        {
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_wrCmd);
            i2c_SendByte(0x9F);
            i2c_Stop();
            i2c_Delay();

            // Read
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_rdCmd);
            i2c_Stop();

            i2c_Start();
            i2c_SendByte(_ispRdAddr);
            byte manufacture_id = i2c_ReceiveByte(true);
            byte flash_id;
            byte flash_model = i2c_ReceiveByte(true);
            flash_id = i2c_ReceiveByte(false);
            i2c_Stop();
            ISP_EndCmd();

            if (manufacture_id == cGD_ManufactureID)
                FindGDFlashType(0x9F, manufacture_id, flash_model, flash_id);
            else
                FindFlashType(0x9F, manufacture_id, flash_id);
        }

        /// <summary>
        /// First tries the same two-byte read as SPI_ReadID_Eon. If no device matched, it reads
        /// three bytes after 0x9F, drops the memory type byte and looks up again, still keyed by
        /// cEON_READ_ID, so catalog entries for this fallback must carry that command.
        /// </summary>
        static void SPI_ReadID_Winbond()
        {
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_wrCmd);
            i2c_SendByte(cEON_READ_ID);
            i2c_SendByte(0);
            i2c_SendByte(0);
            i2c_SendByte(0);
            i2c_Stop();
            i2c_Delay(1000);

            // Read 
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_rdCmd);
            i2c_Stop();
            i2c_Delay();

            i2c_Start();
            i2c_SendByte(_ispRdAddr);
            byte manufacture_id = i2c_ReceiveByte(true);
            byte flash_id = i2c_ReceiveByte(false);
            i2c_Stop();
            ISP_EndCmd();

            FindFlashType(cEON_READ_ID, manufacture_id, flash_id);

            if (_currentDetect.DeviceClass == UNKONWN_DEVICE)
            {
                i2c_Start();
                i2c_SendByte(_ispWrAddr);
                i2c_SendByte(_wrCmd);
                i2c_SendByte(0x9F);
                i2c_Stop();
                i2c_Delay(1000);

                // Read
                i2c_Start();
                i2c_SendByte(_ispWrAddr);
                i2c_SendByte(_rdCmd);
                i2c_Stop();

                i2c_Start();
                i2c_SendByte(_ispRdAddr);
                manufacture_id = i2c_ReceiveByte(true);
                i2c_ReceiveByte(true); // Memory Type
                flash_id = i2c_ReceiveByte(false);
                i2c_Stop();
                ISP_EndCmd();

                FindFlashType(cEON_READ_ID, manufacture_id, flash_id);
            }
        }
        #endregion

        /// <summary>
        /// Detection by JEDEC read and three-byte match. Returns the catalog index of the match, or
        /// UNKONWN_DEVICE; the result stays in _currentDetect for Flash and all later commands.
        /// </summary>
        public static int SPI_Read_ID()
        {
            byte[] ids = new byte[3];
            JEDEC_Standard_ReadID(ids);
            JEDEC_FindFlashType(ids[0], ids[1], ids[2]);

            if (_currentDetect.DeviceClass != UNKONWN_DEVICE)
                return _currentDetect.DeviceIndex;
            else return UNKONWN_DEVICE;
        }

        /// <summary>
        /// With no detection, a new default FLASHTYPE is returned, so size checks and busy-wait
        /// counts then use that object's default values.
        /// </summary>
        public static FLASHTYPE Flash
        {
            get
            {
                if (_currentDetect.DeviceClass != UNKONWN_DEVICE)
                    return _flashXML.FlashList[_currentDetect.DeviceIndex];
                else return new FLASHTYPE();
            }
        }

        /// <summary>
        /// Reads the status register: a write frame with the read-status opcode, a read request,
        /// one byte fetched from the read address, then the close, with delays between the frames.
        /// </summary>
        public static byte ISP_ReadChipStatus()
        {
            byte[] buf = new byte[] { _wrCmd, cReadStatus };

            _i2cCtrl.WriteData(_ispWrAddr, buf);
            i2c_Delay();

            byte[] cmd = new byte[] { _rdCmd };
            _i2cCtrl.WriteData(_ispWrAddr, cmd);
            i2c_Delay();

            byte[] ret = new byte[1];
            cmd[0] = _ispRdAddr;
            _i2cCtrl.ReadData(ret, cmd);

            ISP_EndCmd();
            return ret[0];
        }

        /// <summary>
        /// Sends each of the five bytes as its own frame after one write enable. The buffer is four
        /// bytes long and only its first byte is ever set, so each frame carries that byte followed
        /// by three zero bytes.
        /// </summary>
        private static void SerialFlash_PMC_SPAErase()
        {
            byte[] pdata = { 0x55, 0xAA, 0x80, 0xAA, 0x2B };
            byte[] data = new byte[4];

            ISP_WriteEnable();
            for (int i = 0; i < pdata.Length; i++)
            {
                data[0] = pdata[i];
                ISP_WriteData(data);
            }
            i2c_Delay();
        }

        /// <summary>
        /// Treats status bit 0 as the busy flag and polls it up to maxRetryCnt times, waiting 1 ms
        /// after each busy read. Returns false as soon as the bit clears; true means the chip was
        /// still busy after the last poll, e.g. a count of 3 with the bit stuck gives three reads
        /// and about 3 ms. A count of 0 or less returns true without reading.
        /// </summary>
        public static bool ISP_IsBusy(int maxRetryCnt = 1)
        {
            int times = 0;
            bool isBusy = true;

            while (maxRetryCnt > times++)
            {
                if ((ISP_ReadChipStatus() & 0x01) == 0x01)
                {
                    isBusy = true;
                    WinIOLib.DelayMs(1);
                }
                else
                {
                    isBusy = false;
                    break;
                }
            }

            return isBusy;
        }

        #region ISP command
        /// <summary>
        /// Offset added to every erase, program, verify and upload address. Each sum is sent as
        /// three bytes, high byte first, so only its low 24 bits reach the chip.
        /// </summary>
        private static uint _progStartAddr = 0x00;
        /// <summary>
        /// Image length set by InitBinaryFile; erase, program and verify cover offsets from the
        /// start address up to start plus this size.
        /// </summary>
        private static uint _progSize = 0x00;
        /// <summary>
        /// True when the image fits, e.g. start 0x10000 plus size 0x30000 equals a DeviceSize of
        /// 0x40000 and passes, while one byte more fails.
        /// </summary>
        public static bool ISP_CheckAvaliableSize()
        {
            if ((_progSize + _progStartAddr) > Flash.DeviceSize)
            {
                return false;
            }
            return true;
        }

        public static void SetStartAddress(uint startAddr)
        {
            _progStartAddr = startAddr;
        }

        /// <summary>
        /// Uses 64 KiB block erases while at least one block remains and 4 KiB sector erases for
        /// the tail; for _progSize 0x12000 it erases a block at 0, then sectors at 0x10000 and
        /// 0x11000. Each step is write enable, command with a 24-bit address, and a busy wait
        /// bounded by BlockErase; a timeout reports failure and returns false, and a size of 0
        /// erases nothing.
        /// </summary>
        public static bool ISP_Erase()
        {
            byte cmd = _blockEraseCmd;
            uint eraseUnit = _blockSize;
            UpdateProgress((int)_progSize, 0, "Erase...");
            for (uint i = 0; i < _progSize;)
            {
                if ((_progSize - i) >= _blockSize)
                {
                    cmd = _blockEraseCmd;
                    eraseUnit = _blockSize;
                }
                else
                {
                    cmd =  _sectorEraseCmd;
                    eraseUnit = _sectorSize;
                }

                ISP_WriteEnable();

                i2c_Delay();
                ISP_WriteData(new byte[] { cmd, (byte)((i + _progStartAddr) >> 16), (byte)((i +  _progStartAddr) >> 8), (byte)((i +  _progStartAddr) & 0xFF) });

                if (ISP_IsBusy(Flash.TakeTime.BlockErase))
                {
                    UpdateProgress((int)_progSize, (int)i, "Erase flash procedure is Fail.");
                    return false;
                }
                UpdateProgress((int)_progSize, (int)i, "Erase...");
                i += eraseUnit;
            }
            UpdateProgress((int)_progSize, (int)_progSize, "Erase flash procedure is Done.");

            return true;
        }

        /// <summary>
        /// Reads a fixed 2 MiB from _progStartAddr into pBuf in 1 KiB chunks, so pBuf needs at
        /// least 2 MiB; _progSize plays no part. Each chunk sets the address with a framed command,
        /// then sends start, write address and _rdCmd, a repeated start with the read address, and
        /// receives 1024 bytes, acknowledging all but the last. It always returns true.
        /// </summary>
        public static bool ISP_Uplad(byte[] pBuf)
        {
            int size = 2 * 1024 * 1024;
            byte[] cmd = new byte[] { _wrCmd, _verifyCmd, 0, 0, 0 };
            byte rByte = 0;
            UpdateProgress(size, 0, "Upload...");
            for (uint i = 0; i < size; i += 0x400)
            {
                cmd[0] = _wrCmd;
                cmd[1] = _verifyCmd;
                cmd[2] = (byte)((i + _progStartAddr) >> 16);
                cmd[3] = (byte)((i + _progStartAddr) >> 8);
                cmd[4] = (byte)((i + _progStartAddr) & 0xFF);

                _i2cCtrl.WriteData(_ispWrAddr, cmd);

                i2c_Start();
                i2c_SendByte(_ispWrAddr);
                i2c_SendByte(_rdCmd);

                i2c_Start();
                i2c_SendByte(_ispRdAddr);
                for (int j = 0; j < 0x400; j++)
                {
                    if (j < 1023)
                    {
                        rByte = i2c_ReceiveByte(true);
                    }
                    else
                    {
                        rByte = i2c_ReceiveByte(false);
                    }
                    pBuf[i + j] = rByte;
                }
                i2c_Stop();
                ISP_EndCmd();
                UpdateProgress(size, (int)i, "Upload...");
            }
            UpdateProgress(size, size, "Upload procedure is done.");
            return true;
        }

        /// <summary>
        /// With pBuf null it performs a blank check, where every byte must be 0xFF; otherwise it
        /// compares the flash with pBuf, which must cover _progSize bytes. A chunk that fails is
        /// read again, and startVerifyFail counts consecutive failures until any good chunk resets
        /// it.
        /// </summary>
        public static bool ISP_Verify(byte[] pBuf = null)
        {
            byte[] cmd = new byte[] { _wrCmd, _verifyCmd, 0, 0, 0 };
            byte[] rdCmd = new byte[] { _rdCmd };
            byte[] data = new byte[_verifySize];
            byte rByte = 0;
            bool isVerifyFail = false;
            int startVerifyFail = 0;
            if (pBuf == null)
                UpdateProgress((int)_progSize, 0, "Blank check...");
            else
                UpdateProgress((int)_progSize, 0, "Verify...");

            // A failed block is read again on the next pass, so a failed last block adds a pass.
            for (uint i = 0; i < _progSize || isVerifyFail; i += _verifySize)
            {
                // workaround for verify retry 
                if (isVerifyFail)
                {
                    // The loop step has already added one chunk, so subtracting one returns to the
                    // failed chunk, e.g. a failure at 0x800 steps to 0xC00 and comes back to
                    // 0x800.
                    i = i - _verifySize;
                    isVerifyFail = false;
                }

                cmd[0] = _wrCmd;
                cmd[1] = _verifyCmd;
                cmd[2] = (byte)((i + _progStartAddr) >> 16);
                cmd[3] = (byte)((i + _progStartAddr) >> 8);
                cmd[4] = (byte)((i + _progStartAddr) & 0xFF);

                _i2cCtrl.WriteData(_ispWrAddr, cmd);

                rdCmd[0] = _rdCmd;
                _i2cCtrl.WriteData(_ispWrAddr, rdCmd);

                rdCmd[0] = _ispRdAddr;
                _i2cCtrl.ReadData(data, rdCmd);

                // verify
                for (int k = 0; k < _verifySize; k++)
                {
                    rByte = data[k];
                    // The blank check fails at the first byte that is not the erased value 0xFF.
                    if (rByte != 0xFF && pBuf == null)
                    {
                        isVerifyFail = true;
                        startVerifyFail++;
                        break;
                    }

                    if (pBuf != null && pBuf[i + k] != rByte)
                    {
                        isVerifyFail = true;
                        startVerifyFail++;
                        break;
                    }
                }

                ISP_EndCmd();

                // The fourth failure in a row ends the run; a chunk that fails three times and
                // then matches carries on with the counter back at 0.
                if (isVerifyFail == false)
                    startVerifyFail = 0;
                else if (startVerifyFail > 3)
                {
                    if (pBuf == null)
                        UpdateProgress((int)_progSize, (int)i, "Blank check procedure is fail.");
                    else
                        UpdateProgress((int)_progSize, (int)i, "Verification procedure is fail.");
                    return false;
                }

                if (pBuf == null)
                    UpdateProgress((int)_progSize, (int)i, "Blank check...");
                else
                    UpdateProgress((int)_progSize, (int)i, "Verify...");
            }

            if (pBuf == null)
                UpdateProgress((int)_progSize, (int)_progSize, "Blank check procedure is done.");
            else
                UpdateProgress((int)_progSize, (int)_progSize, "Verification procedure is done.");
            return true;
        }

        /// <summary>
        /// True when every byte from startIdx up to startIdx + pageSize is 0xFF; the buffer must
        /// cover that whole range.
        /// </summary>
        private static bool IsBlankPage(byte[] pBuf, uint startIdx, uint pageSize)
        {
            uint end = startIdx + pageSize;
            for (uint i = startIdx; i < end; i++)
            {
                if (pBuf[i] != 0xFF)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Writes 128-byte pages from offset 0 up to _progSize. Pages that are all 0xFF are skipped
        /// because erased flash already reads 0xFF, which holds only if ISP_Erase ran over the
        /// range first; pBuf must hold at least _progSize bytes.
        /// </summary>
        public static bool ISP_Program(byte[] pBuf)
        {
            // 128 bytes program
            byte[] data = new byte[132];
            UpdateProgress((int)_progSize, 0, "Update firmware...");

            for (uint i = 0; i < _progSize; i += 128)
            {
                if (IsBlankPage(pBuf, i, 128))
                {
                    continue;
                }

                // Frame body: page-program opcode, 24-bit address high byte first, then 128 data
                // bytes, 132 in all; ISP_WriteData adds the _wrCmd prefix.
                data[0] = _pageWrCmd;
                data[1] = (byte)((i + _progStartAddr) >> 16);
                data[2] = (byte)((i + _progStartAddr) >> 8);
                data[3] = (byte)((i + _progStartAddr) & 0xFF);

                Array.Copy(pBuf, i, data, 4, 128);

                ISP_WriteEnable();
                ISP_WriteData(data);

                // Each page waits at most Program polls for the busy bit to clear; a timeout stops
                // the run with false at that offset.
                if (ISP_IsBusy(Flash.TakeTime.Program))
                {
                    UpdateProgress((int)_progSize, (int)i, "Update firmware procedure is fail.");
                    return false;
                }
                UpdateProgress((int)_progSize, (int)i, String.Empty);
            }

            UpdateProgress((int)_progSize, (int)_progSize, "Update firmware procedure is done.");
            return true;
        }

        /// <summary>
        /// Loads an image, drops trailing 0xFF bytes, rounds the kept length up to a 4 KiB
        /// multiple, stores it as _progSize and returns a buffer of that length padded with 0xFF. A
        /// missing file returns null and leaves _progSize unchanged; a file of only 0xFF bytes
        /// gives size 0 and an empty buffer.
        /// </summary>
        public static byte[] InitBinaryFile(string filepath)
        {
            byte[] data = null;
            if (!File.Exists(filepath)) return null;


            using (var br = new BinaryReader(File.Open(filepath, FileMode.Open)))
            {
                data = br.ReadBytes((int)br.BaseStream.Length);
            }

            // Ends as the index just after the last byte that is not 0xFF, e.g. a last such byte
            // at 0x1233 gives 0x1234.
            uint ValidByteCount = 0;
            byte d = 0;

            for (uint i = 0; i < data.Length; i++)
            {
                d = data[i];
                if (d != 0xFF)
                {
                    ValidByteCount = i + 1;
                }
            }

            // Rounds up to 4 KiB: 0x1234 + 0x1000 = 0x2234, masked to 0x2000, while an exact
            // multiple such as 0x2000 is left unchanged; the mask also keeps only 24 bits.
            if ((ValidByteCount & 0xFFF) != 0)
            {
                ValidByteCount = (ValidByteCount + 0x1000) & 0xFFF000;
            }

            _progSize = ValidByteCount;
            byte[] newBuf = new byte[_progSize];
            for (int i = 0; i < newBuf.Length; i++)
            {
                newBuf[i] = 0xFF;
            }

            int length = data.Length;
            // The rounded buffer is shorter than the file when trailing 0xFF bytes past the 4 KiB
            // boundary were dropped; only the kept part is copied, and both lengths are shown in a
            // message box.
            if (newBuf.Length < data.Length)
            {
                length = newBuf.Length;
                MessageBox.Show("rd len : " + data.Length.ToString() + ", wr len" + newBuf.Length.ToString());
            }

            Array.Copy(data, newBuf, length);

            return newBuf;
        }
        #endregion
    }
}
