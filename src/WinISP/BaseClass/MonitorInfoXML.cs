using System;
using System.Collections.Generic;

namespace WinISP.BaseClass
{
    /// <summary>
    /// The supported display list that frmEDID reads from MonitorInfo.xml.
    /// </summary>
    public class MonitorInfoXML
    {
        private List<MonitorInfo> _monitorInfoList = new List<MonitorInfo>();
        public List<MonitorInfo> MonitorInfoList { get { return _monitorInfoList; } set { _monitorInfoList = value; } }
    }

    /// <summary>
    /// One supported display: the name it reports and the key words that unlock its scaler.
    /// </summary>
    public class MonitorInfo
    {
        public string ModelName;
        public List<UInt32> Key = new List<UInt32>();
    }
}
