// Ignore Spelling: VELTERO

namespace VELTERO
{
    /// <summary>
    /// Master-side I2C access; GraphicCardI2CCtrl throws NotImplementedException from SDA, SCL, the
    /// byte-level calls and ReadData(slvAddr, arr).
    /// </summary>
    public interface ISimI2CCtrl
    {
        Levels SDA { get; set; }
        Levels SCL { get; set; }
        bool I2C_Start();
        void I2C_Stop();
        byte I2C_RecvByte(bool IsAck);
        bool I2C_SendByte(byte data);
        bool WriteData(byte slvAddr, byte[] arr);
        byte ReadData(byte slvAddr, byte[] arr);
        bool WriteData(byte[] data);
        /// <summary>
        /// Both implementations take the read address from wrCmds[0].
        /// </summary>
        bool ReadData(byte[] data,byte[] wrCmds = null);
        bool Init();
        bool SetEDID(byte[] data);
        bool GetEDID(byte[] data);
    }
}
