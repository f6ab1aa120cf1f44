/*
 * Exercises the VELTERO helpers over the card controller that Bench.Connect sets up through
 * environment variables. It covers ISP flash erase, program and verify; flash ID reading;
 * single-step mode and DRAM writes on the debug port; and DDC/CI reads and writes. Each test
 * connects first and then calls Join, which gives VelteroDebugCmd and ISPCtrl one shared
 * controller. A test that changes the environment calls Join again before relying on the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VELTERO;
using WinISP.BaseClass;
using Xunit;

namespace WinISP.Tests
{
    public class VelteroTests
    {
        /// <summary>
        /// Hands a controller of the card that is there to both helpers, as frmEDID does.
        /// </summary>
        private static void Join()
        {
            // Both helpers get this one instance, so ISP and debug commands share a single
            // connection.
            GraphicCardI2CCtrl ctrl = new GraphicCardI2CCtrl(GraphicCardI2CCtrl.GPUTypes.INTEL);
            VelteroDebugCmd.InitI2CCtrl(ctrl);
            ISPCtrl.InitI2CCtrl(ctrl);
        }

        [Fact]
        public void IspProgramsErasesAndVerifiesTheFlash()
        {
            Bench.Connect("INTEL", Bench.Sample);
            // The variable is cleared so the default flash ID applies, and SPI_Read_ID must return
            // 0 for it.
            Environment.SetEnvironmentVariable("GRAPHICSCARDCTRL_FLASH_ID", null);
            Join();
            List<string> messages = new List<string>();
            ISPCtrl.Install((total, done, msg) => messages.Add(msg));
            // The data is 72 KiB. The first 5 KiB and the last 2 KiB (from 70 KiB) carry the i*7
            // pattern, and the rest is 0xFF, so verification has to reach past a long 0xFF run to
            // the end.
            byte[] data = new byte[72 * 1024];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(i < 5 * 1024 || i >= 70 * 1024 ? i * 7 : 0xFF);
            }
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, data);

            // ISP mode and the flash type come before the ID read. The image is then loaded, the
            // start address set and the size checked before erasing.
            VelteroDebugCmd.EnterISPMode();
            ISPCtrl.InitFlashType();
            Assert.Equal(0, ISPCtrl.SPI_Read_ID());
            byte[] image = ISPCtrl.InitBinaryFile(file);
            ISPCtrl.SetStartAddress(0);
            Assert.True(ISPCtrl.ISP_CheckAvaliableSize());
            Assert.True(ISPCtrl.ISP_Erase());
            // Without an image, ISP_Verify runs the blank check that follows the erase.
            Assert.True(ISPCtrl.ISP_Verify());
            Assert.True(ISPCtrl.ISP_Program(image));
            Assert.True(ISPCtrl.ISP_Verify(image));
            // A bit flipped just past 70 KiB must fail verification. It is then restored, so the
            // next check fails only on the flipped last byte.
            image[70 * 1024 + 5] ^= 0x01;
            Assert.False(ISPCtrl.ISP_Verify(image));
            image[70 * 1024 + 5] ^= 0x01;
            image[image.Length - 1] ^= 0x01;
            Assert.False(ISPCtrl.ISP_Verify(image));
            ISPCtrl.ISP_Exit();

            // The filtered progress messages must appear exactly in this order, including both
            // failed verifications.
            Assert.Equal(new[] { "Erase flash procedure is Done.", "Blank check procedure is done.", "Update firmware procedure is done.", "Verification procedure is done.", "Verification procedure is fail.", "Verification procedure is fail." },
                messages.FindAll(m => m.EndsWith("done.") || m.EndsWith("Done.") || m.EndsWith("fail.")));
        }

        [Fact]
        public void IspReadsNoKnownChipForAnUnlistedIdOrOutsideIspMode()
        {
            Bench.Connect("INTEL", Bench.Sample);
            // An ID missing from the flash table gives UNKONWN_DEVICE even in ISP mode. Here
            // InitFlashType runs before EnterISPMode.
            Environment.SetEnvironmentVariable("GRAPHICSCARDCTRL_FLASH_ID", "EF4017");
            Join();
            ISPCtrl.InitFlashType();
            VelteroDebugCmd.EnterISPMode();
            Assert.Equal(ISPCtrl.UNKONWN_DEVICE, ISPCtrl.SPI_Read_ID());

            Environment.SetEnvironmentVariable("GRAPHICSCARDCTRL_FLASH_ID", null);
            // A new Join hands over a controller that has not entered ISP mode, so even the
            // default ID reads as unknown.
            Join();
            Assert.Equal(ISPCtrl.UNKONWN_DEVICE, ISPCtrl.SPI_Read_ID());
        }

        [Fact]
        public void DebugPortLeavesSingleStepModeAndSendsOnlyTheLastPacketsOwnBytes()
        {
            Bench.Connect("INTEL", Bench.Sample);
            Join();
            // Register 0xC0/0xC1 must read 0x53 in single-step mode and 0xFF after leaving it.
            VelteroDebugCmd.EnterSingleStepMode();
            Assert.Equal(0x53, VelteroDebugCmd.ReadReg(0xC0, 0xC1));
            VelteroDebugCmd.ExitSingleStepMode();
            Assert.Equal(0xFF, VelteroDebugCmd.ReadReg(0xC0, 0xC1));

            // Six bytes go out four at a time. The last DDC line must carry only 05 06, the two
            // bytes left for the final packet.
            VelteroDebugCmd.SetDramData(0x10, new byte[] { 1, 2, 3, 4, 5, 6 }, 6, 4);
            Assert.EndsWith("W B2 10 F0 10 05 06 ACK", File.ReadAllText(Bench.DdcLog).TrimEnd());

            GraphicCardI2CCtrl ctrl = new GraphicCardI2CCtrl(GraphicCardI2CCtrl.GPUTypes.INTEL);
            // A new controller that has sent no request returns false from ReadData.
            Assert.False(ctrl.ReadData(new byte[1]));
        }

        [Fact]
        public void DdcCiReadsTheFirmwareVersionAndNothingWithoutACard()
        {
            Bench.Connect("INTEL", Bench.Sample);
            Environment.SetEnvironmentVariable("GRAPHICSCARDCTRL_FW", "2.7");
            Join();
            // Firmware 2.7 must be shown with its minor part in two digits, as 2.07.
            Assert.Equal("2.07", VelteroDebugCmd.DDC_FWVersion());

            // Without a card, both DDC/CI reads return an empty string.
            Bench.Connect(null);
            Join();
            Assert.Equal("", VelteroDebugCmd.DDC_FWVersion());
            Assert.Equal("", VelteroDebugCmd.DDC_PanelName());
        }

        [Fact]
        public void DdcCiReadsThePanelName()
        {
            Bench.Connect("INTEL", Bench.Sample);
            Join();
            // The expected panel name is the one Bench.Sample carries.
            Assert.Equal("VLT-27Q", VelteroDebugCmd.DDC_PanelName());
        }

        [Fact]
        public void DdcCiWritesTheEdid()
        {
            string[] files = Bench.Connect("INTEL", Bench.Sample);
            Join();
            byte[] image = Bench.Named("VLT-32U");
            // The whole image written over DDC/CI must land unchanged in the display's file.
            Assert.True(VelteroDebugCmd.DDC_WriteEDID(image));
            Assert.Equal(image, File.ReadAllBytes(files[0]));
        }
    }
}
