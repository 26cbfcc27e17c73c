using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace AutoUpdate
{
    /// <summary>
    /// Start of the updater. Holds the process-wide switches the other classes read.
    /// </summary>
    public static class Program
    {
        public static bool Is64bitSystem = Environment.Is64BitOperatingSystem;
        public static bool IsLogger = false;
        public static string CurrentLanguage = "en-US";
        /// <summary>
        /// Set when a task fails; UpdateTaskManage stops before the next task.
        /// </summary>
        public static bool StopFlag = false;
        public static Thread RunningThread = null;
        public static Thread CheckNXThread = null;

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // MainForm.OnLoad falls back to en-US for a language that language.xml lacks.
            CurrentLanguage = CultureInfo.CurrentUICulture.Name;

            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Result<bool> result = Config.Instance.ReadConfigFile(Path.Combine(folder, "config.xml"));
            if (result.State == ResultState.NG)
            {
                MessageBox.Show(result.Message, "AutoUpdate");
                return;
            }

            result = Language.Instance.LoadL18Resource(Path.Combine(folder, "language.xml"));
            if (result.State == ResultState.NG)
            {
                MessageBox.Show(result.Message, "AutoUpdate");
                return;
            }

            // UpdateTaskManage appends file names to the working folder, so it ends with a separator.
            UpdateEnv.Instance.WorkingFolder = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            UpdateEnv.Instance.Initialize();

            Application.Run(new MainForm());
        }
    }
}
