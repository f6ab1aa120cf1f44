/*
 * Finds a graphics card controller that reports a connected display and matches the display's name
 * against the model list read from MonitorInfo.xml. On Update it reads the display's current
 * 256-byte image, which picks the image file to load. It then copies the unit's serial text into
 * that image, fixes the base checksum, unlocks the controller with the model's register keys,
 * writes over I2C and compares a read-back. The controller chosen at load is shared by the
 * debug-command and ISP helpers, so the Load handler must run before any button. Every outcome
 * goes to the status bar, the error label and a daily log.
 */
using VELTERO;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using WinISP.BaseClass;

using XMLSerialization;

namespace WinISP
{
    public partial class frmEDID : Form 
    {
        /// <summary>
        /// The numeric value is what the label and log show, as "Error N"; a failed file load shows
        /// it as "E2" instead.
        /// </summary>
        public enum EDID_ErrorCodes
        {
            E_OK = 0,
            E_NotSupport = 1,
            E_FileError = 2,
            E_WriteError = 3,
            E_VerifyError = 4,
            E_GraphicNotSupport = 5,
        }

        /// <summary>
        /// Image to be written: filled from a chosen file or from the model's file, and always
        /// compared over 256 indices, so a file of fewer than 256 bytes leaves it as it was.
        /// </summary>
        private byte[] _edid = new byte[256];
        /// <summary>
        /// Last image read back from the display. Update takes its serial bytes and physical
        /// address from here, and Save writes it to disk.
        /// </summary>
        private byte[] _originalEdid = new byte[256];
        /// <summary>
        /// Upper-case, trimmed display name that matched the model list. It serves both as the base
        /// of the image file name and as the lookup key for the unlock keys.
        /// </summary>
        private string _selectedBinName = "";
        private ISimI2CCtrl _simI2cCtrl;
        private MonitorInfoXML _modelNames = new MonitorInfoXML();
        private bool _IsFindMonitor = false;
        private int _selectedIndex;
        private EDID_ErrorCodes _errCodes;
        private string _logFileName = "EDIDUpdateTool";

        public frmEDID()
        {
            InitializeComponent();
        }


        /// <summary>
        /// DoEvents lets the label repaint while a click handler is still blocked in long hardware
        /// calls and delays.
        /// </summary>
        private void SetStatusMsg(string msg)
        {
            toolStripStatusLabel1.Text = msg;
            Application.DoEvents();
        }

        public static string GetCurrentDirectory()
        {
            string file = Assembly.GetExecutingAssembly().CodeBase.Replace("file:///", "");
            int len = Math.Max(file.LastIndexOf('\\'), file.LastIndexOf('/'));
            file = file.Remove(len + 1);
            return file;
        }

        /// <summary>
        /// Probes the GPU types in a fixed order and keeps the first controller whose list of
        /// connected displays is non-empty; a later probe runs only when the earlier ones found
        /// nothing.
        /// </summary>
        private void frmEDID_Load(object sender, EventArgs e)
        {
            _simI2cCtrl = new GraphicCardI2CCtrl(GraphicCardI2CCtrl.GPUTypes.AMD);
            List<string> connectedMonitorList = ((GraphicCardI2CCtrl)_simI2cCtrl).InitConnectedMonitor;

            if (connectedMonitorList == null || connectedMonitorList.Count == 0)
            {
                _simI2cCtrl = new GraphicCardI2CCtrl(GraphicCardI2CCtrl.GPUTypes.NVIDIA);
                connectedMonitorList = ((GraphicCardI2CCtrl)_simI2cCtrl).InitConnectedMonitor;
            }
            // Numbered log lines mark how far start-up got.
            WriteLog("2", _logFileName);
            if (connectedMonitorList == null || connectedMonitorList.Count == 0)
            {
                _simI2cCtrl = new GraphicCardI2CCtrl(GraphicCardI2CCtrl.GPUTypes.INTEL);
                connectedMonitorList = ((GraphicCardI2CCtrl)_simI2cCtrl).InitConnectedMonitor;
            }
            WriteLog("3", _logFileName);
            InitMonitorListFromXML();
            WriteLog("4", _logFileName);
            // Both helpers must receive the final controller, because register reads and writes
            // during unlock go through it.
            VelteroDebugCmd.InitI2CCtrl(_simI2cCtrl);
            ISPCtrl.InitI2CCtrl(_simI2cCtrl);

            UpdateEDIDView(_edid);

            SetStatusMsg("Ready");
            string checkModelName = "";
            cboConnectedMonitor.Items.Clear();
            if (connectedMonitorList.Count > 0)
            {
                for (int i = 0; i < connectedMonitorList.Count; i++)
                {
                    cboConnectedMonitor.Items.Add(connectedMonitorList[i].ToUpper());
                }
            }

            // The match does not depend on j, and break leaves only the inner loop, so the last
            // connected display whose name is in the list ends up selected, in the combo box too.
            for (int i = 0; i < connectedMonitorList.Count; i++)
            {
                for (int j = 0; j < _modelNames.MonitorInfoList.Count; j++)
                {
                    checkModelName = connectedMonitorList[i].ToUpper();
                    checkModelName = checkModelName.Replace("\n", "").Replace("\r", "").Replace("\0", "");

                    if (SearchModelName(checkModelName))
                    {
                        cboConnectedMonitor.SelectedIndex = i;
                        _selectedIndex = i;
                        ((GraphicCardI2CCtrl)_simI2cCtrl).SetConnectedMonitorIndex((byte)_selectedIndex);
                        _IsFindMonitor = true;
                        SetStatusMsg("Ready");
                        break;
                    }
                }
            }

            if (!_IsFindMonitor)
            {
                // checkModelName stays empty only when no display was listed or the model list is
                // empty, which is reported as an unsupported card instead of an unknown display.
                if (string.IsNullOrEmpty(checkModelName))
                {
                    _errCodes = EDID_ErrorCodes.E_GraphicNotSupport;
                    SetStatusMsg("Not Ready, graphic card is not support.");
                }
                else
                {
                    _errCodes = EDID_ErrorCodes.E_NotSupport;
                    SetStatusMsg("Not Ready, display [" + checkModelName + "] is not in the supported display list.");
                }
                lblErrorCode.Visible = true;
                label2.Visible = true;
                lblErrorCode.Text = "Error " + ((int)_errCodes);

                // Without a matched model there is no file name or key list, so Update is
                // disabled.
                btnUpdateEDID.Enabled = false;
                WriteLog("error code : Error " + ((int)_errCodes), _logFileName);
            }
            else
                WriteLog("Diplay name : " + cboConnectedMonitor.Text, _logFileName);

            // The selection is fixed by detection; the user cannot pick another display.
            cboConnectedMonitor.Enabled = false;
        }

        private void InitMonitorListFromXML()
        {
            try
            {
                string cfgFile = GetCurrentDirectory() + "MonitorInfo.xml";
                // On any failure the message box is shown and _modelNames keeps its earlier value,
                // so matching sees whatever list that holds.
                _modelNames = XMLSerializerEx.DeSerialize<MonitorInfoXML>(cfgFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Strips line breaks and NULs that device name strings may carry, then compares against
        /// each model name in upper case. Callers pass upper-case text, so the match ignores case.
        /// The stripped name, not the list entry, becomes _selectedBinName.
        /// </summary>
        private bool SearchModelName(string name)
        {
            name = name.Replace("\n", "").Replace("\r", "").Replace("\0", "");
            name = name.Trim();
            for (int i = 0; i < _modelNames.MonitorInfoList.Count; i++)
            {
                if (name == _modelNames.MonitorInfoList[i].ModelName.ToUpper())
                {
                    _selectedBinName = name;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the key list of the first model whose name matches. Null means no unlocking is
        /// done, but callers still go on to write.
        /// </summary>
        private List<UInt32> SearchKeys(string name)
        {
            name = name.Replace("\n", "").Replace("\r", "").Replace("\0", "");
            name = name.Trim();
            for (int i = 0; i < _modelNames.MonitorInfoList.Count; i++)
            {
                if (name == _modelNames.MonitorInfoList[i].ModelName.ToUpper())
                {
                    return _modelNames.MonitorInfoList[i].Key;
                }
            }
            return null;
        }

        /// <summary>
        /// Lays out a 16 by 16 hex grid; row headers step by 16 (00, 10 … F0) and cells take
        /// edid[row * 16 + column], so the array must hold at least 256 bytes.
        /// </summary>
        private void UpdateEDIDView(byte[] edid)
        {
            bool ShowOneByteOneTime = true;
            if (ShowOneByteOneTime)
            {
                regDataGridView.RowCount = 16;
                regDataGridView.ColumnCount = 16;
            }
            else
            {
                regDataGridView.RowCount = 16;
                regDataGridView.ColumnCount = 8;
            }


            //Add Row Header
            int j = 0;

            foreach (DataGridViewRow row in regDataGridView.Rows)
            {
                if (!row.IsNewRow)
                {
                    row.HeaderCell.Value = (j).ToString("X2");
                    if (ShowOneByteOneTime)
                    {
                        j += 16;
                    }
                    else
                    {
                        j += 8;
                    }
                }
            }

            //Add Col Header
            j = 0;
            
            foreach (DataGridViewColumn col in regDataGridView.Columns)
            {                
                if (ShowOneByteOneTime)
                {
                    col.HeaderCell.Value = (j).ToString("X2");
                    col.Width = 30;
                }
                else
                {
                    col.HeaderCell.Value = (j).ToString("X2") + "/" + (j + 8).ToString("X2");
                    col.Width = 60;
                }
                j++;
            }


            regDataGridView.AutoResizeRowHeadersWidth(DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders);


            // A null image leaves the headers in place and the cells unchanged.
            if (edid != null)
            {
                int r = 0;
                int v = 0;
                foreach (DataGridViewRow row in regDataGridView.Rows)
                {
                    for (int k = 0; k < row.Cells.Count; k++)
                    {
                        if (ShowOneByteOneTime)
                        {
                            v = edid[r * 16 + k];
                            row.Cells[k].Value = v.ToString("X2");
                        }
                        else
                        {
                            v = edid[r * 16 + k * 2 + 1];
                            v <<= 8;
                            v += edid[r * 16 + k * 2];
                            row.Cells[k].Value = v.ToString("X4");
                        }
                    }
                    r++;
                }
            }
        }

        private void btnSelEDIDFile_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.InitialDirectory = "c:\\";
            openFileDialog.Filter = "bin files (*.bin)|*.bin";
            openFileDialog.FilterIndex = 1;
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // A read error, or an image too short for the grid, is shown, and the image
                    // to be written stays as it was.
                    using (BinaryReader reader = new BinaryReader(File.Open(openFileDialog.FileName, FileMode.Open)))
                    {
                        byte[] edid = reader.ReadBytes((int)reader.BaseStream.Length);
                        UpdateEDIDView(edid);
                        _edid = edid;
                    }
                }
                catch (Exception ex)
                {
                    UpdateEDIDView(_edid);
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void btnWriteEDID_Click(object sender, EventArgs e)
        {
            // Key word layout: bit 31 chooses clear or set, bits 16–23 are the bank, bits 8–15 the
            // register and bits 0–7 the bit mask. E.g. 0x00123404 sets bit 2 of bank 0x12 register
            // 0x34, while 0x80123404 clears it (value AND 0xFB).
            VelteroDebugCmd.EnterDebugMode();
            VelteroDebugCmd.EnterSingleStepMode();

            List<UInt32> keys = SearchKeys(_selectedBinName);

            if (keys != null)
            {
                byte bank = 0;
                byte addr = 0;
                byte key = 0;
                byte val = 0;
                bool isInverted;
                for (int i = 0; i < keys.Count; i++)
                {
                    isInverted = ((keys[i] >> 31 & 0x01) == 0x01);
                    bank = (byte)(keys[i] >> 16);
                    addr = (byte)(keys[i] >> 8);
                    key = (byte)(keys[i] & 0xff);
                    if (isInverted == false)
                    {
                        val = VelteroDebugCmd.ReadReg(bank, addr);
                        val |= key;
                        VelteroDebugCmd.WriteReg(bank, addr, val);
                    }
                    else
                    {
                        val = VelteroDebugCmd.ReadReg(bank, addr);
                        key = (byte)~key;
                        val &= key;
                        VelteroDebugCmd.WriteReg(bank, addr, val);
                    }
                    // Pause between register writes, as in Update.
                    WinIOLib.DelayMs(10);
                }
            }

            SetStatusMsg("EDID Updating...");
            byte[] edid2 = new byte[256];
            // Writes _edid exactly as loaded, without refreshing the checksum, and compares the
            // read-back right away. Short-circuiting skips the read when the write fails.
            if (_simI2cCtrl.SetEDID(_edid) && _simI2cCtrl.GetEDID(edid2))
            {
                for (int i = 0; i < 256; i++)
                {
                    if (_edid[i] != edid2[i])
                    {
                        SetStatusMsg("Update EDID Fail");
                        return;
                    }
                }
                SetStatusMsg("Update EDID success");
            }
            else
            {
                SetStatusMsg("Update EDID Fail");
            }

        }

        private void btnReadEDID_Click(object sender, EventArgs e)
        {
            // The return value is ignored; on failure the grid shows whatever the buffer already
            // held.
            _simI2cCtrl.GetEDID(_originalEdid);
            UpdateEDIDView(_originalEdid);
        }

        /// <summary>
        /// Returns the address from an HDMI vendor block in a CEA extension (block tag 2, revision
        /// 3), or 0 when absent. Data blocks start at byte 132; a header holds the tag in its top
        /// three bits and the length in its low five, so 0x65 means tag 0x60 and length 5, and the
        /// next header is at i + 6. Bytes 03 0C 00 are the identifier stored low
        /// byte first, and bytes 4–5 give e.g. 0x10, 0x00 → 0x1000. The walk stops on a zero length
        /// or at byte 256. A later match overwrites an earlier one, and an out-of-range read only
        /// sets a status message.
        /// </summary>
        private UInt16 FindPhysicalAddr(byte[] edid)
        {
            UInt16 result = 0;
            if (edid == null)
                return result;
            if (edid.Length != 256)
                return result;

            int i = 132;
            byte len = 0;
            
            try
            {
                if (edid[128] == 2 && edid[129] == 3)
                {
                    while(i < 256)
                    {
                        byte tag = (byte)(edid[i] & 0xe0);
                        len = (byte)(edid[i] & 0x1f);
                        if (tag == 0x60 && edid[i + 1] == 3 && edid[i + 2] == 0xc && edid[i + 3] == 0)
                        {
                            result = edid[i + 4];
                            result <<= 8;
                            result |= edid[i + 5];
                        }
                        if (len <= 0)
                            break;
                        i += len + 1;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                SetStatusMsg(ex.Message);
            }
            return result;
        }
        private void btnUpdateEDID_Click(object sender, EventArgs e)
        {
            // The current image decides the file: model "ABC" at address 0x1000 loads
            // "ABC_1000.bin" from the program folder, and a zero address loads "ABC.bin". A
            // display that can't be read is not written.
            if (!_simI2cCtrl.GetEDID(_originalEdid))
            {
                _errCodes = EDID_ErrorCodes.E_WriteError;
                lblErrorCode.Text = "Error " + ((int)_errCodes);
                WriteLog("error code : Error " + ((int)_errCodes), _logFileName);
                SetStatusMsg("Update EDID Fail");
                return;
            }
            UInt16 physicalAddr = FindPhysicalAddr(_originalEdid);
            string fileName = "";
            if (physicalAddr > 0)
            {
                fileName = GetCurrentDirectory() + _selectedBinName + "_" + physicalAddr.ToString("X4") + ".bin";
            }
            else
            {
                fileName = GetCurrentDirectory() + _selectedBinName + ".bin";
            }
            


            try
            {
                // A file too short for the grid is a file error too, and leaves _edid as it was.
                using (BinaryReader reader = new BinaryReader(File.Open(fileName, FileMode.Open)))
                {
                    byte[] edid = reader.ReadBytes((int)reader.BaseStream.Length);
                    UpdateEDIDView(edid);
                    _edid = edid;
                }
            }
            catch (Exception ex)
            {
                _errCodes = EDID_ErrorCodes.E_FileError;
                lblErrorCode.Text = "E" + ((int)_errCodes);
                WriteLog("error code : Error " + ((int)_errCodes), _logFileName);
                SetStatusMsg("Can't find EDID file.");
                WriteLog(ex.Message, _logFileName);
                return;                    
            }
            
            // Keeps the display's own bytes 77–89, the 13 text bytes of the descriptor that starts
            // at byte 72, so every unit keeps its own serial text.
            _edid[77] = _originalEdid[77];
            _edid[78] = _originalEdid[78];
            _edid[79] = _originalEdid[79];
            _edid[80] = _originalEdid[80];
            _edid[81] = _originalEdid[81];
            _edid[82] = _originalEdid[82];
            _edid[83] = _originalEdid[83];
            _edid[84] = _originalEdid[84];
            _edid[85] = _originalEdid[85];
            _edid[86] = _originalEdid[86];
            _edid[87] = _originalEdid[87];
            _edid[88] = _originalEdid[88];
            _edid[89] = _originalEdid[89];

            // Base block checksum: the sum of bytes 0–126 plus byte 127 must be 0 mod 256. E.g. a
            // low sum byte of 0x3A gives 0xC6; a low byte of 0 gives (byte)256 = 0. The 16-bit sum
            // cannot overflow (127 × 255 = 32385). Byte 255 of the extension is left as the file
            // has it.
            UInt16 checksum = 0;
            for (int i = 0; i < 127; i++)
            {
                checksum += _edid[i];
            }
            _edid[127] = (byte)(256 - (checksum & 0xff));


            VelteroDebugCmd.EnterDebugMode();
            // Waits one second after entering debug mode before the first register access.
            WinIOLib.DelayMs(1000);
            List<UInt32> keys = SearchKeys(_selectedBinName);

            if (keys != null)
            {
                byte bank = 0;
                byte addr = 0;
                byte key = 0;
                byte val = 0;
                byte check = 0;
                bool isInverted;
                for (int i = 0; i < keys.Count; i++)
                {
                    isInverted = ((keys[i] >> 31 & 0x01) == 0x01);
                    bank = (byte)(keys[i] >> 16);
                    addr = (byte)(keys[i] >> 8);
                    key = (byte)(keys[i] & 0xff);
                    if (isInverted == false)
                    {
                        val = VelteroDebugCmd.ReadReg(bank, addr);
                        val |= key;
                        VelteroDebugCmd.WriteReg(bank, addr, val);
                        // A read-back that differs from the written value is only logged; the
                        // update still goes on.
                        check = VelteroDebugCmd.ReadReg(bank, addr);

                        if (check != val)
                        {
                            WriteLog("write key : " + val.ToString("X2"), _logFileName);
                            WriteLog("read key : " + check.ToString("X2"), _logFileName);
                        }
                    }
                    else
                    {
                        val = VelteroDebugCmd.ReadReg(bank, addr);
                        key = (byte)~key;
                        val &= key;
                        VelteroDebugCmd.WriteReg(bank, addr, val);
                        check = VelteroDebugCmd.ReadReg(bank, addr);
                        if (check != val)
                        {
                            WriteLog("write key : " + val.ToString("X2"), _logFileName);
                            WriteLog("read key : " + check.ToString("X2"), _logFileName);
                        }
                    }
                    WinIOLib.DelayMs(10);
                }
            }

            SetStatusMsg("EDID Updating...");
            byte[] edid2 = new byte[256];
            if (_simI2cCtrl.SetEDID(_edid))
            {
                // Waits one second before reading back, then compares all 256 bytes. The first
                // mismatch reports a verify error and returns before the final log line.
                WinIOLib.DelayMs(1000);
                if (_simI2cCtrl.GetEDID(edid2))
                {
                    for (int i = 0; i < 256; i++)
                    {
                        if (_edid[i] != edid2[i])
                        {
                            SetStatusMsg("Verify EDID Fail");
                            _errCodes = EDID_ErrorCodes.E_VerifyError;
                            lblErrorCode.Text = "Error " + ((int)_errCodes);
                            WriteLog("error code : Error " + ((int)_errCodes), _logFileName);
                            return;
                        }
                    }
                    _errCodes = EDID_ErrorCodes.E_OK;
                    lblErrorCode.Text = "Success";
                    SetStatusMsg("Update EDID success");
                }
                else
                {
                    _errCodes = EDID_ErrorCodes.E_VerifyError;
                    lblErrorCode.Text = "Error " + ((int)_errCodes);
                    SetStatusMsg("Verify EDID Fail");
                }
            }
            else
            {
                _errCodes = EDID_ErrorCodes.E_WriteError;
                lblErrorCode.Text = "Error " + ((int)_errCodes);
                SetStatusMsg("Update EDID Fail");
            }
            // Reached after a failed write, a failed read-back or a verified success.
            lblErrorCode.Visible = true;
            label2.Visible = true;
            WriteLog("error code : Error " + ((int)_errCodes), _logFileName);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.InitialDirectory = "c:\\";
            saveFileDialog.Filter = "bin files (*.bin)|*.bin";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.RestoreDirectory = true;

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    using (BinaryWriter writer = new BinaryWriter(File.Open(saveFileDialog.FileName, FileMode.Create)))
                    {
                        // Saves the image read from the display, not the file image that Update
                        // wrote.
                        writer.Write(_originalEdid);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Appends one time-stamped line to "&lt;name&gt;_&lt;yyyy-MM-dd&gt;.log" in the program
        /// folder, or to "&lt;yyyy-MM-dd&gt;.log" when the name is empty. Each call opens and
        /// closes the file, so every line is on disk before the next hardware step.
        /// </summary>
        public static void WriteLog(string str, string fileName)
        {
            StreamWriter sw = null;
            string strpath = GetCurrentDirectory();
            if (!Directory.Exists(strpath))
            {
                Directory.CreateDirectory(strpath);
            }

            if (fileName == "")
                sw = new StreamWriter(strpath + DateTime.Now.ToString("yyyy-MM-dd") + ".log", true);
            else
                sw = new StreamWriter(strpath + fileName + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", true);
            sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss : ") + str);
            sw.Close();

        }



    }

}
