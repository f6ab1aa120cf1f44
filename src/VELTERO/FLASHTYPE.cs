/*
 * Describes a flash chip: the command byte used to read its manufacturer and device IDs, the IDs
 * expected back, an index, sector size, display name, device type and per-command timings. The
 * four FLASHTYPE constructors differ only in whether DeviceType and TakeTime are supplied. A
 * missing DeviceType defaults to 0, and missing timings default to 10, 2000 and 40.
 */
using System;

namespace VELTERO
{
    /// <summary>
    /// Holds three timing values, one each for programming, block erase and writing the status
    /// register. The constructor takes them in that same order.
    /// </summary>
    public struct FLASH_CmdTakeTime
    {
        public int Program;
        public int BlockErase;
        public int WriteStatusRegiser;
        public FLASH_CmdTakeTime(int progTime, int eraseTime, int wrStaRegTime)
        {
            this.Program = progTime;
            this.BlockErase = eraseTime;
            this.WriteStatusRegiser = wrStaRegTime;
        }
    }
    public struct FLASHTYPE
    {
        public byte Command;                                    //读取flash manufature id和device id的指令
        public byte ManufatureID;                                           //manufature id
        public byte DeviceID;                                           //device id 

        public byte BrandIndex; 
        public UInt16 SectorSize;                                           //sector size
       						
        public string DeviceName;
        public byte DeviceType;

        public FLASH_CmdTakeTime TakeTime;

        /// <summary>
        /// ManufatureID is taken from bndID. This overload leaves DeviceType at 0 and uses the
        /// default timings.
        /// </summary>
        public FLASHTYPE(byte cmd, byte bndID, byte devID, byte bndIdx, UInt16 secSize, string devName)
        {
            this.Command = cmd;
            this.ManufatureID = bndID;
            this.DeviceID = devID;
            this.BrandIndex = bndIdx;
            this.SectorSize = secSize;
            this.DeviceName = devName;
            this.DeviceType = 0;
            this.TakeTime = new FLASH_CmdTakeTime(10,2000,40);
        }

        /// <summary>
        /// In the seven-argument overloads devType comes between bndID and devID. All of these are
        /// bytes, so a misordered call still compiles.
        /// </summary>
        public FLASHTYPE(byte cmd, byte bndID, byte devType, byte devID, byte bndIdx, UInt16 secSize, string devName)
        {
            this.Command = cmd;
            this.ManufatureID = bndID;
            this.DeviceID = devID;
            this.BrandIndex = bndIdx;
            this.SectorSize = secSize;
            this.DeviceName = devName;
            this.DeviceType = devType;
            this.TakeTime = new FLASH_CmdTakeTime(10,2000,40);
        }

        public FLASHTYPE(byte cmd, byte bndID, byte devID, byte bndIdx, UInt16 secSize, string devName, FLASH_CmdTakeTime cmdTakeTime)
        {
            this.Command = cmd;
            this.ManufatureID = bndID;
            this.DeviceID = devID;
            this.BrandIndex = bndIdx;
            this.SectorSize = secSize;
            this.DeviceName = devName;
            this.DeviceType = 0;
            this.TakeTime = cmdTakeTime;
        }

        public FLASHTYPE(byte cmd, byte bndID, byte devType, byte devID, byte bndIdx, UInt16 secSize, string devName,FLASH_CmdTakeTime cmdTakeTime)
        {
            this.Command = cmd;
            this.ManufatureID = bndID;
            this.DeviceID = devID;
            this.BrandIndex = bndIdx;
            this.SectorSize = secSize;
            this.DeviceName = devName;
            this.DeviceType = devType;
            this.TakeTime = cmdTakeTime;
        }

        /// <summary>
        /// 以KBytes为单位
        /// </summary>
        public UInt32 DeviceSize
        {
            // SectorSize is widened to uint and multiplied by 4096. For example, 16 gives 65,536,
            // and even the largest value, 65,535, gives 268,431,360, which still fits in a uint.
            get { return this.SectorSize * (1 * 1024u) * 4u; } 
        }

    }
}
