using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WinISP;
using WinISP.BaseClass;
using XMLSerialization;

namespace WinISP.Tests
{
    /// <summary>
    /// Points the GraphicsCardCtrl stand-in at displays of the test's own and opens frmEDID as
    /// the program does. The program's folder is the test's output folder.
    /// </summary>
    internal static class Bench
    {
        public static readonly string ProgramFolder = Path.GetDirectoryName(typeof(frmEDID).Assembly.Location) + "/";
        public static readonly string DdcLog = Path.GetTempFileName();
        public static readonly byte[] Sample = File.ReadAllBytes(ProgramFolder + "sample-display.bin");
        private static readonly string _shippedModels = File.ReadAllText(ProgramFolder + "MonitorInfo.xml");

        static Bench()
        {
            // frmEDID finds its folder from a CodeBase without its leading '/'.
            Directory.SetCurrentDirectory("/");
        }

        /// <summary>
        /// Writes each image to a file of its own and puts one display per file on the card.
        /// </summary>
        public static string[] Connect(string gpu, params byte[][] displays)
        {
            string[] files = displays.Select(d => Path.GetTempFileName()).ToArray();
            for (int i = 0; i < files.Length; i++)
            {
                File.WriteAllBytes(files[i], displays[i]);
            }
            File.WriteAllText(DdcLog, "");
            Environment.SetEnvironmentVariable("GRAPHICSCARDCTRL_GPU", gpu);
            Environment.SetEnvironmentVariable("GRAPHICSCARDCTRL_EDID", string.Join(":", files));
            Environment.SetEnvironmentVariable("GRAPHICSCARDCTRL_LOG", DdcLog);
            return files;
        }

        /// <summary>
        /// The supported display list in the program's folder; none given means the shipped one.
        /// </summary>
        public static void Models(params MonitorInfo[] models)
        {
            if (models.Length == 0)
            {
                File.WriteAllText(ProgramFolder + "MonitorInfo.xml", _shippedModels);
                return;
            }
            XMLSerializerEx.Serialize(new MonitorInfoXML { MonitorInfoList = models.ToList() }, ProgramFolder + "MonitorInfo.xml", null);
        }

        public static frmEDID Open()
        {
            File.Delete(ToolLogPath);
            frmEDID form = new frmEDID();
            form.Show();
            return form;
        }

        public static string ToolLogPath
        {
            get { return ProgramFolder + "EDIDUpdateTool_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"; }
        }

        public static T Get<T>(this frmEDID form, string field)
        {
            return (T)typeof(frmEDID).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static object Call(this frmEDID form, string method, params object[] args)
        {
            return typeof(frmEDID).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        public static void Press(this frmEDID form, string handler)
        {
            form.Call(handler, form, EventArgs.Empty);
        }

        public static string Status(this frmEDID form)
        {
            return form.Get<ToolStripStatusLabel>("toolStripStatusLabel1").Text;
        }

        /// <summary>
        /// The sample display under another name, with its base checksum made good again.
        /// </summary>
        public static byte[] Named(string name)
        {
            byte[] edid = (byte[])Sample.Clone();
            byte[] text = System.Text.Encoding.ASCII.GetBytes((name + "\n").PadRight(13));
            Array.Copy(text, 0, edid, 95, 13);
            return WithChecksum(edid);
        }

        /// <summary>
        /// Sets byte 127 so that the base block sums to 0 mod 256.
        /// </summary>
        public static byte[] WithChecksum(byte[] edid)
        {
            edid[127] = (byte)(256 - edid.Take(127).Sum(b => b) % 256);
            return edid;
        }

        /// <summary>
        /// Answers the next file dialog that opens with the given path, from within its own loop.
        /// </summary>
        public static void AnswerFileDialog(string path)
        {
            AnswerNextForm(open =>
            {
                FileDialog dialog = open.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(open) as FileDialog;
                if (dialog == null)
                {
                    return false;
                }
                Field<ComboBox>(dialog, "fileNameComboBox").Text = path;
                Field<Button>(dialog, "openSaveButton").PerformClick();
                return true;
            });
        }

        /// <summary>
        /// Closes the next message box that opens.
        /// </summary>
        public static void CloseMessageBox()
        {
            AnswerNextForm(open =>
            {
                if (open.GetType().Name != "MessageBoxForm")
                {
                    return false;
                }
                open.Close();
                return true;
            });
        }

        /// <summary>
        /// Offers each open form to answer, every 100 ms, until it answers one.
        /// </summary>
        private static void AnswerNextForm(Func<Form, bool> answer)
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form open in Application.OpenForms)
                {
                    if (answer(open))
                    {
                        timer.Dispose();
                        return;
                    }
                }
            };
            timer.Start();
        }

        private static T Field<T>(FileDialog dialog, string name)
        {
            return (T)typeof(FileDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
        }
    }
}
