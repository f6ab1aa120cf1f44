using System;
using System.Windows.Forms;

namespace WinISP
{
    static class Program
    {
        /// <summary>
        /// The main entry point: runs the EDID Update Tool window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmEDID());
        }
    }
}
