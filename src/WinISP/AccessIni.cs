/*
 * Reads firmware settings from an INI file through the Windows profile-string API into a FwConfig.
 * ReadFwConfig looks for the file next to the entry assembly and fills each field from the config
 * section. Numeric keys use the field's initial value as their default. IsCheckTester reads one
 * flag from the copy in the working directory. Every key goes through GetProfileString, which can
 * show a message box for each missing key.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

namespace WinISP
{
    /// <summary>
    /// 操作ini文件的类
    /// </summary>
    public class AccessIni
    {
        public static string pathfwconfig = "fwconfig.ini";

        public static bool IsShowErrorMsg = true;


        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]

        //引入API函数GetPrivateProfileString
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Returns null when the file is absent. msg_progress is true only for the exact value yes,
        /// and a non-numeric value in a numeric key makes Convert.ToInt32 throw.
        /// </summary>
        public static FwConfig ReadFwConfig()
        {
            string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string inipath = dir + "\\" + pathfwconfig;
            if (File.Exists(inipath))
            {
                FwConfig fwc = new FwConfig();

                string strKey, strSec;
                strSec = "config";
                strKey = "UIType";
                fwc.UIType = (UITypes)GetProfileInt(strSec, strKey, inipath, (int)fwc.UIType);
                strKey = "hw_name";
                fwc.hw_name = GetProfileString(strSec, strKey, inipath).ToString();
                strKey = "version";
                fwc.version = GetProfileString(strSec, strKey, inipath).ToString();
                strKey = "supported_channels";
                fwc.supported_channels = GetProfileString(strSec, strKey, inipath).ToString();
                strKey = "cmd_check";
                fwc.cmd_check = GetProfileString(strSec, strKey, inipath).ToString();
                strKey = "cmd_update";
                fwc.cmd_update = GetProfileString(strSec, strKey, inipath).ToString();
                strKey = "msg_progress";
                fwc.msg_progress = GetProfileString(strSec, strKey, inipath).ToString() == "yes";
                strKey = "timeout";
                fwc.timeout = GetProfileInt(strSec, strKey, inipath, fwc.timeout);
                strKey = "scaler_id";
                fwc.scaler_id = GetProfileInt(strSec, strKey, inipath, fwc.scaler_id);

                strSec = "config";
                strKey = "checkrule";
                fwc.checkrule = GetProfileInt(strSec, strKey, inipath, fwc.checkrule);

                return fwc;
            }
            else
            {
                return null;
            }
        }

        public enum UITypes
        {
            Original = 0,
            SimpleUI,
        }

        /// <summary>
        /// Stored as a plain int in FwConfig.checkrule, where Null is the default.
        /// </summary>
        public enum CheckRule
        {
            //Definition
            Null = 0 ,
            Panel_Name = 1,
            FW_Version = 2,
            FW_Date = 3,
            Model_Name =4,
            Scaler_ID=5
        }

        public enum MSTIniType
        {
            MSTColorFunction,
            MSTGammaParam,
            MSTCCTParam,
        }

        /// <summary>
        /// True when the file is missing or the key is empty (default 1); false only for 0, since
        /// any other number converts to true.
        /// </summary>
        public static bool IsCheckTester()
        {
            string inipath = Directory.GetCurrentDirectory() + "\\" + pathfwconfig;
            if (File.Exists(inipath))
            {
                string strKey, strSec;
                strSec = "Customer Type";
                strKey = "Is Check Tester";
                return Convert.ToBoolean(GetProfileInt(strSec, strKey, inipath, 1));
            }
            else
                return true;
        }

        /// <summary>
        /// A zero return, for a missing or empty key, leaves the builder empty and only shows a
        /// message; the builder is returned either way.
        /// </summary>
        public static StringBuilder GetProfileString(string section, string key, string filePath)
        {
            StringBuilder temp = new StringBuilder(255);
            try
            {
                if (GetPrivateProfileString(section, key, "", temp, temp.Capacity, filePath) == 0)
                {
                    if (IsShowErrorMsg)
                    {
                        MessageBox.Show("section = [ " + section + " ] key = [ " + key + " ] \n format error !!");
                    }
                }
            }
            catch (Exception ex)
            {
                if (IsShowErrorMsg)
                {
                    MessageBox.Show("section = [ " + section + " ] key = [ " + key + " ] \n" + ex.Message);
                }
            }
            return temp;

        }

        /// <summary>
        /// The key's number, or def when the key is missing or empty.
        /// </summary>
        private static int GetProfileInt(string section, string key, string filePath, int def)
        {
            string value = GetProfileString(section, key, filePath).ToString();
            return value == "" ? def : Convert.ToInt32(value);
        }
    }
}
