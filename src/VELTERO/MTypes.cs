// Ignore Spelling: VELTERO sfb_pmc

namespace VELTERO
{
    /// <summary>
    /// SFB_Max follows the five brands, numbered 0 to 4.
    /// </summary>
    internal enum MBrandNameType
    {
        SFB_PMC = 0,
        SFB_MXIC = 1,
        SFB_EON = 2,
        SFB_Winbond = 3,
        SFB_GD =4,
        SFB_Max = 5
    }
    internal struct MhwISPConfig
    {
        public byte BrandName;
        public int DeviceIndex;
        public int DeviceClass;
        public byte ProgramClass;
    };

    /// <summary>
    /// Callback signature taking a total count, a done count and a text message.
    /// </summary>
    public delegate void delReportProgress(int total, int done, string msg);
}
