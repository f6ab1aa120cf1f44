using System;
using VELTERO;

// Ignore Spelling: VELTERO

namespace WinISP.BaseClass
{
    public class GPIOI2CCtrl : ISimI2CCtrl
    {
        const int I2C_ACCESS_DUMMY_TIME = 3;

        private IGPIOCtrl _gpioSDA;
        private IGPIOCtrl _gpioSCL;
        bool _canI2CDelay = true;
        public GPIOI2CCtrl(IGPIOCtrl gpioSDA, IGPIOCtrl gpioSCL)
        {
            _gpioSDA = gpioSDA;
            _gpioSCL = gpioSCL;
        }

        public bool Init()
        {
            return true;
        }

        private void I2C_Delay()
        {
            WinIOLib.DelayUs();
        }

        /// <summary>
        /// Get the status of I2C-SDA pin status
        /// Set   the I2C-SDA pin status and delay 1us
        /// </summary>
        public Levels SDA
        {
            get
            {
                return _gpioSDA.Level;
            }
            set
            {
                _gpioSDA.Level = value;

                I2C_Delay();
            }
        }

        /// <summary>
        /// Get the status of I2C-SCL pin status
        /// Set   the I2C-SCL pin status and delay 1us
        /// </summary>
        public Levels SCL
        {
            get
            {
                return _gpioSCL.Level;
            }
            set
            {
                _gpioSCL.Level = value;
                I2C_Delay();
            }
        }

        /// <summary>
        /// Start a I2C Transcation; as a repeated start too, after a byte left SCL low
        /// </summary>
        /// <returns></returns>
        public bool I2C_Start()
        {
            SDA = Levels.High;
            SCL = Levels.High;

            if (SCL == Levels.Low || SDA == Levels.Low)
            {
                return false;
            }
            SDA = Levels.Low;
            SCL = Levels.Low;

            return true;
        }

        /// <summary>
        /// Stop a I2C Transcation
        /// </summary>
        public void I2C_Stop()
        {
            I2C_Delay();

            SDA = Levels.High;
            SDA = Levels.Low;
            SCL = Levels.High;
            while (SCL == Levels.Low) ;
            SDA = Levels.High;
        }

        /// <summary>
        /// The module as the I2C Master to Request Byte from I2C Slave
        /// </summary>
        /// <param name="IsAck"></param>
        /// <returns></returns>
        public byte I2C_RecvByte(bool IsAck)
        {
            byte readByte = 0;
            byte bit = 0x80;

            _gpioSDA.ToGPI();

            for (; bit > 0; bit >>= 1)
            {
                SCL = Levels.High;

                if (SDA == Levels.High) readByte |= (bit);

                SCL = Levels.Low;

                I2C_Delay();
            }

            _gpioSDA.ToGPO();

            if (IsAck)
            {
                SDA = Levels.Low;
                SDA = Levels.Low;
            }
            else
            {
                SDA = Levels.High;
                SDA = Levels.High;
            }
            SCL = Levels.High;
            SCL = Levels.Low;

            return readByte;
        }

        /// <summary>
        /// The module as the I2C Master to Transmit Byte to I2C Slave
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool I2C_SendByte(byte data)
        {
            bool ack;
            byte bit = 0x80;

            for (; bit > 0; bit >>= 1)
            {
                if ((data & bit) > 0)
                {
                    SDA = Levels.High;
                }
                else
                {
                    SDA = Levels.Low;
                }

                SCL = Levels.High;
                SCL = Levels.Low;
            }

            _gpioSDA.ToGPI();
            SCL = Levels.High;
            if (SDA == Levels.Low)
                ack = true;
            else
                ack = false;
            SCL = Levels.Low;
            _gpioSDA.ToGPO();

            return ack;
        }

        /// <summary>
        /// Write a full data packet of I2C Packet to the address of I2C Slave
        /// </summary>
        /// <param name="slvAddr"></param>
        /// <param name="arr"></param>
        /// <returns></returns>
        public bool WriteData(byte slvAddr, byte[] arr)
        {
            byte i;
            bool bAck = false;

            for (i = I2C_ACCESS_DUMMY_TIME; i > 0; --i)
            {
                if (I2C_Start())
                {
                    bAck = I2C_SendByte(slvAddr);
                    if (bAck)
                    {
                        break;
                    }
                    else
                    {
                        I2C_Stop();
                    }
                }
            }
            if (!bAck)
            {
                return false;
            }

            foreach (var item in arr)
            {
                if (!I2C_SendByte(item))
                {
                    I2C_Stop();
                    return false;
                }
            }
            I2C_Stop();
            return true;
        }

        /// <summary>
        /// Read a full data packet of I2C Packet from the address of I2C Slave
        /// </summary>
        /// <param name="slvAddr"></param>
        /// <param name="arr"></param>
        /// <returns></returns>
        public byte ReadData(byte slvAddr, byte[] arr)
        {
            byte i;
            byte ret;

            for (i = I2C_ACCESS_DUMMY_TIME; i > 0; --i)
            {
                if (I2C_Start())
                {
                    if (I2C_SendByte(slvAddr))
                        break;
                    I2C_Stop();
                }
            }
            // No answer to the address on any try: nothing was read.
            if (i == 0)
            {
                return 0;
            }

            foreach (var item in arr)
            {
                I2C_SendByte(item);
            }
            for (i = I2C_ACCESS_DUMMY_TIME; i > 0; --i)
            {
                if (I2C_Start())
                {
                    if (I2C_SendByte((byte)(slvAddr + 1)))
                        break;
                    I2C_Stop();
                }
            }
            if (i == 0)
            {
                return 0;
            }

            ret = I2C_RecvByte(false);
            I2C_Stop();
            return ret;
        }


        /// <summary>
        /// Write a full data packet of I2C Packet to the address of I2C Slave
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool WriteData(byte[] data)
        {
            byte i;
            bool bAck = false;

            for (i = I2C_ACCESS_DUMMY_TIME; i > 0; --i)
            {
                if (I2C_Start())
                {
                    bAck = I2C_SendByte(data[0]);
                    if (bAck)
                    {
                        break;
                    }
                    else
                    {
                        I2C_Stop();
                    }
                }
            }
            if (!bAck)
            {
                return false;
            }

            for (int j = 1; j < data.Length; j++)
            {
                if (!I2C_SendByte(data[j]))
                {
                    I2C_Stop();
                    return false;
                }
            }
            I2C_Stop();
            return true;
        }

        /// <summary>
        /// Read a full data packet of I2C Packet from the address of I2C Slave
        /// </summary>
        /// <param name="data"></param>
        /// <param name="wrCmds"></param>
        /// <returns></returns>
        public bool ReadData(byte[] data, byte[] wrCmds = null)
        {
            byte i;

            bool ack = false;

            for (i = I2C_ACCESS_DUMMY_TIME; i > 0; --i)
            {
                if (I2C_Start())
                {
                    // wrCmds[0] is the read address; without it no slave is addressed.
                    if (wrCmds == null)
                    {
                        I2C_Stop();
                        break;
                    }
                    ack = I2C_SendByte(wrCmds[0]);
                    if (ack)
                        break;
                    I2C_Stop();
                }
            }
            if (!ack)
            {
                return false;
            }

            for (int j = 0; j < (data.Length - 1); j++)
            {
                data[j] = I2C_RecvByte(true);
            }
            data[data.Length - 1] = I2C_RecvByte(false);
            I2C_Stop();
            return true;
        }

        public bool SetEDID(byte[] data)
        {
            return false;
        }

        public bool GetEDID(byte[] data)
        {
            return false;
        }
    }
}
