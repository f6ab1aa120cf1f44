/*
 * Holds the settings AccessIni.ReadFwConfig fills from the INI file.
 */
namespace WinISP
{
    public class FwConfig
    {
        public AccessIni.UITypes UIType = AccessIni.UITypes.Original;
        public string hw_name = "";
        public string version = "";
        public string supported_channels = "";
        public string cmd_check = "";
        public string cmd_update = "";
        public bool msg_progress = false;
        public bool signature = true;

        public int scaler_id = 0;
        public int checkrule = (int)AccessIni.CheckRule.Null;
        /// <summary>
        /// Initial values serve as defaults for absent numeric keys; ReadFwConfig never sets
        /// signature.
        /// </summary>
        public int timeout = 10;

        public FwConfig()
        { }
    }
}
