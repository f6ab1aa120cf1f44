/*
 * Drives frmEDID end to end through Bench. Each test picks the supported display list, connects
 * one or more display images under a card type, opens the form, and checks the status label, the
 * error label, the buttons, the tool log, the DDC log and the display files written back.
 * Bench.Connect rewrites the environment the card controller reads and clears the DDC log, so it
 * runs before a test's first Bench.Open. Bench.Open deletes the day's tool log, so each assert on
 * that log sees only the current form's run. The last test calls FindPhysicalAddr directly on
 * hand-built CEA extensions.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VELTERO;
using WinISP.BaseClass;
using Xunit;

namespace WinISP.Tests
{
    public class EdidToolTests
    {
        /// <summary>
        /// Listed under the sample's display name with no key words, unlike the list in the update
        /// test that checks the unlock writes.
        /// </summary>
        private static readonly MonitorInfo _model = new MonitorInfo { ModelName = "VLT-27Q" };

        /// <summary>
        /// The model's image: the sample under other product and serial bytes, so the written
        /// EEPROM differs from what the display held.
        /// </summary>
        private static byte[] ModelImage(string fileName)
        {
            // Named gives the sample under this model name with a valid checksum. The edits below
            // change byte 10, the low byte of the EDID product code, and the 13 text bytes of the
            // descriptor at offset 72. They come after the checksum was set, so the file's own
            // checksum is stale and Expected recomputes it.
            byte[] image = Bench.Named("VLT-27Q");
            image[10] = 0x99;
            for (int i = 77; i < 90; i++)
            {
                image[i] = (byte)'X';
            }
            // The image goes into the program folder under the given name, the same folder the
            // missing-file test deletes from.
            File.WriteAllBytes(Bench.ProgramFolder + fileName, image);
            return image;
        }

        /// <summary>
        /// What Update writes: the model's image with the display's bytes 77 to 89 and a fresh
        /// base checksum.
        /// </summary>
        private static byte[] Expected(byte[] image, byte[] display)
        {
            byte[] expected = (byte[])image.Clone();
            // Bytes 77 to 89 end just before the descriptor at 90 that Named fills with the name
            // (77 + 13 = 90). They come from the connected display, and everything else comes from
            // the model file.
            Array.Copy(display, 77, expected, 77, 13);
            // The checksum is recomputed last, because both this copy and ModelImage's edits
            // changed the base block.
            return Bench.WithChecksum(expected);
        }

        [Fact]
        public void StartUpShowsTheSampleDisplayReady()
        {
            // No arguments restore the shipped MonitorInfo.xml. That file must list VLT-27Q for
            // the sample to be recognised.
            Bench.Models();
            Bench.Connect("AMD", Bench.Sample);
            using (frmEDID form = Bench.Open())
            {
                Assert.Equal("Ready", form.Status());
                Assert.Equal("VLT-27Q", form.Get<ComboBox>("cboConnectedMonitor").Text);
                Assert.True(form.Get<Button>("btnUpdateEDID").Enabled);
            }
        }

        [Fact]
        public void StartUpReportsNoCardAnUnlistedDisplayAndSelectsTheListedOne()
        {
            Bench.Models(_model);
            // A null GPU removes GRAPHICSCARDCTRL_GPU, and no displays join to an empty
            // GRAPHICSCARDCTRL_EDID, so no card is found at start-up.
            Bench.Connect(null);
            using (frmEDID form = Bench.Open())
            {
                Assert.Equal("Not Ready, graphic card is not support.", form.Status());
                Assert.Equal("Error 5", form.Get<Label>("lblErrorCode").Text);
                Assert.False(form.Get<Button>("btnUpdateEDID").Enabled);
                // The tool log records the same code that the error label shows.
                Assert.Contains("error code : Error 5", File.ReadAllText(Bench.ToolLogPath));
            }

            // A card is present, but its only display's name is missing from the list, so the
            // status names that display.
            Bench.Connect("INTEL", Bench.Named("OTHER-1"));
            using (frmEDID form = Bench.Open())
            {
                Assert.Equal("Not Ready, display [OTHER-1] is not in the supported display list.", form.Status());
                Assert.Equal("Error 1", form.Get<Label>("lblErrorCode").Text);
                Assert.False(form.Get<Button>("btnUpdateEDID").Enabled);
            }

            // With two displays, the listed one is chosen even though the unlisted one comes
            // first. The log line's spelling is the one the tool writes.
            Bench.Connect("NVIDIA", Bench.Sample, Bench.Named("OTHER-1"));
            using (frmEDID form = Bench.Open())
            {
                Assert.Equal("Ready", form.Status());
                Assert.Equal("VLT-27Q", form.Get<ComboBox>("cboConnectedMonitor").Text);
                Assert.Contains("Diplay name : VLT-27Q", File.ReadAllText(Bench.ToolLogPath));
            }
        }

        [Fact]
        public void UpdateWritesTheModelFileToTheListedDisplayAfterItsKeys()
        {
            // The key words are given in this order. The asserts below require the DDC write with
            // data 09 to come before the one with data 01, and register 0x12/0x34 to hold 0x01
            // afterwards.
            Bench.Models(new MonitorInfo { ModelName = "VLT-27Q", Key = { 0x00123409, 0x80123408 } });
            byte[] other = Bench.Named("OTHER-1");
            // The unlisted display is connected first, so files[1] is the sample's file and
            // files[0] must come back unchanged.
            string[] files = Bench.Connect("AMD", other, Bench.Sample);
            // This is the same file name the missing-file test deletes to get E2.
            byte[] image = ModelImage("VLT-27Q_1000.bin");
            using (frmEDID form = Bench.Open())
            {
                // PerformClick raises Click only on an enabled button, so this path also relies on
                // start-up having enabled it.
                form.Get<Button>("btnUpdateEDID").PerformClick();

                Assert.Equal("Update EDID success", form.Status());
                Assert.Equal("Success", form.Get<Label>("lblErrorCode").Text);
                // The sample's file must now hold the model image with the sample's bytes 77 to 89
                // and a fresh checksum.
                Assert.Equal(Expected(image, Bench.Sample), File.ReadAllBytes(files[1]));
                Assert.Equal(other, File.ReadAllBytes(files[0]));
                Assert.Contains("error code : Error 0", File.ReadAllText(Bench.ToolLogPath));
                string ddc = File.ReadAllText(Bench.DdcLog);
                // set is the position of the first key's write; the second key's write must appear
                // after it.
                int set = ddc.IndexOf("W B2 10 12 34 09 ACK");
                Assert.True(set >= 0 && ddc.IndexOf("W B2 10 12 34 01 ACK") > set);
                Assert.Equal(0x01, VelteroDebugCmd.ReadReg(0x12, 0x34));
            }
        }

        [Fact]
        public void UpdateReportsAMissingFileAndAFailedWrite()
        {
            Bench.Models(_model);
            Bench.Connect("AMD", Bench.Sample);
            // Tests share the program folder, so the model file left by another test is deleted
            // here.
            File.Delete(Bench.ProgramFolder + "VLT-27Q_1000.bin");
            using (frmEDID form = Bench.Open())
            {
                form.Press("btnUpdateEDID_Click");

                Assert.Equal("Can't find EDID file.", form.Status());
                Assert.Equal("E2", form.Get<Label>("lblErrorCode").Text);
                Assert.Contains("error code : Error 2", File.ReadAllText(Bench.ToolLogPath));
            }

            // A file under the bare model name is written. The status below then reports a write
            // failure rather than a missing file.
            ModelImage("VLT-27Q.bin");
            using (frmEDID form = Bench.Open())
            {
                // The card is gone after start-up: the display can't be read, so it isn't unlocked.
                GraphicCardI2CCtrl.DisposeGraphicCardCtrl();
                form.Press("btnUpdateEDID_Click");

                Assert.Equal("Update EDID Fail", form.Status());
                Assert.Equal("Error 3", form.Get<Label>("lblErrorCode").Text);
                // Connect isn't called again, so the DDC log holds both forms' traffic, and none
                // of it may contain a W B2 write.
                Assert.DoesNotContain("W B2", File.ReadAllText(Bench.DdcLog));
            }
        }

        [Fact]
        public void UpdateSucceedsAfterTheDroppedProbesAreFinalized()
        {
            Bench.Models(_model);
            string[] files = Bench.Connect("NVIDIA", Bench.Sample);
            byte[] image = ModelImage("VLT-27Q_1000.bin");
            using (frmEDID form = Bench.Open())
            {
                // Forcing a collection and waiting for pending finalizers makes objects dropped
                // during start-up finalize before the update. The update must still succeed
                // afterwards.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                form.Press("btnUpdateEDID_Click");

                Assert.Equal("Update EDID success", form.Status());
                Assert.Equal(Expected(image, Bench.Sample), File.ReadAllBytes(files[0]));
            }
        }

        [Fact]
        public void ReadSaveSelectAndWriteGoThroughTheGridAndFiles()
        {
            Bench.Models(_model);
            string[] files = Bench.Connect("AMD", Bench.Sample);
            // The fresh temp name is deleted, so the save has to create the file itself.
            string saved = Path.GetTempFileName();
            File.Delete(saved);
            string chosen = Path.GetTempFileName();
            // The file holds 100 bytes, shorter than the 128-byte EDID base block.
            string tooShort = Path.GetTempFileName();
            File.WriteAllBytes(tooShort, Enumerable.Repeat((byte)0x11, 100).ToArray());
            byte[] image = Bench.Named("VLT-27Q");
            // Byte 10 is changed after Named set the checksum. The final assert therefore shows
            // that Write sends the grid's bytes as they are, without recomputing the checksum.
            image[10] = 0x42;
            File.WriteAllBytes(chosen, image);
            using (frmEDID form = Bench.Open())
            {
                DataGridView grid = form.Get<DataGridView>("regDataGridView");

                // Read fills the grid with one upper-case two-digit hex string per byte, row after
                // row, in the sample's byte order.
                form.Press("btnReadEDID_Click");
                Assert.Equal(Bench.Sample.Select(b => b.ToString("X2")), grid.Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value)));

                // Each dialog answer is armed before the handler runs, because the dialog blocks
                // until a timer tick inside its loop answers it.
                Bench.AnswerFileDialog(saved);
                form.Press("btnSave_Click");
                Assert.Equal(Bench.Sample, File.ReadAllBytes(saved));

                Bench.AnswerFileDialog(chosen);
                form.Press("btnSelEDIDFile_Click");
                // Given the row-by-row order, cell 10 of row 0 is byte 10, so 42 shows the chosen
                // file reached the grid.
                Assert.Equal("42", grid.Rows[0].Cells[10].Value);

                Bench.AnswerFileDialog(tooShort);
                // A second timer closes a message box the short file can raise. The grid must keep
                // the previous file's bytes.
                Bench.CloseMessageBox();
                form.Press("btnSelEDIDFile_Click");
                Assert.Equal("42", grid.Rows[0].Cells[10].Value);

                form.Press("btnWriteEDID_Click");
                Assert.Equal("Update EDID success", form.Status());
                Assert.Equal(image, File.ReadAllBytes(files[0]));
            }
        }

        /// <summary>
        /// A CEA extension holding the given data blocks.
        /// </summary>
        private static byte[] Extension(params byte[] blocks)
        {
            byte[] edid = new byte[256];
            // Tag 2 and revision 3 mark a CEA-861 extension. Data blocks start at 132, after the
            // four-byte header, and bytes 130 and 131 stay zero.
            edid[128] = 2;
            edid[129] = 3;
            blocks.CopyTo(edid, 132);
            return edid;
        }

        [Fact]
        public void PhysicalAddressIsFoundBehindLongBlocksAndInLongHdmiBlocks()
        {
            using (frmEDID form = new frmEDID())
            {
                // Header 0x50 is tag 2 (video) with length 16 and is followed by 16 bytes. A block
                // placed after it therefore starts at offset 132 + 17 = 149.
                byte[] video = new byte[] { 0x50 }.Concat(Enumerable.Range(1, 16).Select(v => (byte)v)).ToArray();
                // 0x65 is tag 3 (vendor-specific) with length 5. It holds the HDMI identifier 03
                // 0C 00, stored low byte first, then the address bytes 10 00, expected as 0x1000.
                byte[] behindVideo = Extension(video.Concat(new byte[] { 0x65, 0x03, 0x0C, 0x00, 0x10, 0x00 }).ToArray());
                // This vendor block has length 16: the same five payload bytes plus 11 zeros. Its
                // address bytes 20 00 are expected as 0x2000.
                byte[] longHdmi = Extension(new byte[] { 0x70, 0x03, 0x0C, 0x00, 0x20, 0x00 }.Concat(new byte[11]).ToArray());
                byte[] noHdmi = Extension(video);

                Assert.Equal((ushort)0x1000, form.Call("FindPhysicalAddr", behindVideo));
                Assert.Equal((ushort)0x2000, form.Call("FindPhysicalAddr", longHdmi));
                // With no HDMI vendor block, the result is 0.
                Assert.Equal((ushort)0, form.Call("FindPhysicalAddr", noHdmi));
            }
        }
    }
}
