using System;
using System.IO;

namespace AutoUpdate
{
    /// <summary>
    /// Writes timestamped lines to AutoUpdate.log in the program's folder while Program.IsLogger
    /// is on. A line is written when its state is at or below Level (SYS &lt; ERR &lt; WRN &lt; INF &lt; DBG).
    /// </summary>
    public class Logger
    {
        private static Logger m_Instance;
        private static readonly object m_Lock = new object();
        protected LOGGER_STATE m_Level = LOGGER_STATE.State_Debug;
        protected string m_File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate.log");

        private Logger() { }

        public static Logger Instance
        {
            get
            {
                lock (m_Lock)
                {
                    if (m_Instance == null)
                    {
                        m_Instance = new Logger();
                    }
                    return m_Instance;
                }
            }
        }

        public LOGGER_STATE Level
        {
            get { return m_Level; }
            set { m_Level = value; }
        }

        public void Write(LOGGER_STATE state, string message)
        {
            if (!Program.IsLogger || state > m_Level)
            {
                return;
            }

            // The task threads write too, so one line is appended at a time.
            lock (m_Lock)
            {
                try
                {
                    File.AppendAllText(m_File, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}\r\n", DateTime.Now, state, message));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
