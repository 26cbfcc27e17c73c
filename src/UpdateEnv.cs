/*
 * Finds out which CAD hosts and which configured programs are installed by probing machine
 * registry keys, then answers queries from those cached results. Initialize walks
 * Config.Instance.CADVersion and Config.Instance.Programs and fills the two dictionaries that
 * every query reads, so queries made before it find nothing. Each program environment copies
 * WorkingFolder when Initialize builds it, so set that folder first. All callers share the one
 * lazily created instance.
 */
using System;
using System.Collections.Generic;

namespace AutoUpdate
{
    public class UpdateEnv
    {
        /// <summary>
        /// Per-program record built by CheckUpdateProgram. Version and InstallFolder stay empty
        /// strings when their registry values can't be read.
        /// </summary>
        public class ProgEnv
        {
            protected bool m_IsInstall = false;
            protected string m_Version = "";
            protected string m_InstallFolder = "";
            protected string m_WorkingFolder = "";
            protected Config.ProgConfig m_Program = null;

            public bool IsInstall
            {
                get { return m_IsInstall; }
                set { m_IsInstall = value; }
            }

            public string Version
            {
                get { return m_Version; }
                set { m_Version = value; }
            }

            public string InstallFolder
            {
                get { return m_InstallFolder; }
                set { m_InstallFolder = value; }
            }

            public string WorkingFolder
            {
                get { return m_WorkingFolder; }
                set { m_WorkingFolder = value; }
            }

            public Config.ProgConfig Program
            {
                get { return m_Program; }
                set { m_Program = value; }
            }
        }

        private static UpdateEnv m_Instance = null;
        /// <summary>
        /// Maps a CAD name to whether either of its registry keys opened, with one entry per
        /// CADVersion entry.
        /// </summary>
        protected Dictionary<string, bool> m_CADStatus = new Dictionary<string, bool>();
        /// <summary>
        /// Keyed by ProgConfig.Key. It holds every program whose check returned OK, installed or
        /// not, so callers must still test IsInstall.
        /// </summary>
        protected Dictionary<string, ProgEnv> m_ProgramEnv = new Dictionary<string, ProgEnv>();
        protected string m_WorkingFolder = "";

        private UpdateEnv()
        {

        }

        /// <summary>
        /// Built on first access; every later read returns the same object and the same cached
        /// dictionaries.
        /// </summary>
        public static UpdateEnv Instance
        {
            get
            {
                if ( m_Instance == null)
                {
                    m_Instance = new UpdateEnv();
                }

                return m_Instance;
            }
        }

        public string WorkingFolder
        {
            get { return m_WorkingFolder; }
            set { m_WorkingFolder = value; }
        }

        /// <summary>
        /// check CAD program whether installed
        /// </summary>
        /// <param name="name">CAD's name</param>
        public Result<bool> IsCADInstalled(string name)
        {
            Result<bool> result = new Result<bool>();

            // A name that was never probed yields an error result, not false, so callers can tell
            // "not installed" apart from "unknown".
            if ( m_CADStatus.ContainsKey(name))
            {
                result.Value = m_CADStatus[name];
            }
            else
            {
                result.SetError(string.Format("Not found CAD program:{0}'s environment.", name));
            }

            return result;
        }

        /// <summary>
        /// check CAD Plugins whether installed
        /// </summary>
        /// <param name="name">CAD's name</param>
        public Result<bool> IsCADAddonInstall(string name)
        {
            Result<bool> result = new Result<bool>();

            // Stops at the first environment that is installed and whose CAD equals name, compared
            // with case-sensitive string Equals. When nothing matches, Value is never assigned and
            // keeps whatever a new Result<bool> starts with.
            foreach (string key in m_ProgramEnv.Keys)
            {
                ProgEnv prog = m_ProgramEnv[key];

                if (prog.Program.CAD.Equals(name) && prog.IsInstall)
                {
                    result.Value = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Get GML or GPL program's environment information.
        /// </summary>
        /// <param name="name">Program configuration's name.</param>
        public Result<ProgEnv> GetProgramEnv(string name)
        {
            Result<ProgEnv> result = new Result<ProgEnv>();
            if ( m_ProgramEnv.ContainsKey(name))
            {
                result.Value = m_ProgramEnv[name];
            }
            else
            {
                result.SetError(string.Format("Not found GML program:{0}'s environment.", name));
            }

            return result;
        }

        /// <summary>
        /// Get current system's CAD plug-in programs.
        /// </summary>
        /// <param name="name">CAD's name.</param>
        public Result<List<ProgEnv>> GetCADAddonEnv(string name)
        {
            Result<List<ProgEnv>> result = new Result<List<ProgEnv>>();

            // Value is preset to an empty list, so a name with no installed matches returns an
            // empty list rather than null.
            result.Value = new List<ProgEnv>();

            foreach (string key in m_ProgramEnv.Keys)
            {
                ProgEnv prog = m_ProgramEnv[key];

                if (prog.IsInstall && prog.Program.CAD.Equals(name))
                {
                    result.Value.Add(prog);
                }
            }

            return result;
        }

        /// <summary>
        /// Compares dotted versions number by number over the shorter length and returns the higher
        /// one. Example: "2.10.1" against "2.9" ties on 2, then 10 − 9 &gt; 0, so ver1 wins.
        /// </summary>
        private ProgEnv CompareCADAddonVersion(ProgEnv ver1, ProgEnv ver2)
        {
            string[] str1 = ver1.Version.Split('.');
            string[] str2 = ver2.Version.Split('.');

            try
            {
                int nMinLen = Math.Min(str1.Length, str2.Length);
                for (int idx = 0; idx < nMinLen; idx++)
                {
                    int n1 = int.Parse(str1[idx]);
                    int n2 = int.Parse(str2[idx]);
                    int diff = n1 - n2;

                    if (diff < 0)
                    {
                        return ver2;
                    }
                    else if (diff > 0)
                    {
                        return ver1;
                    }
                }

                // Equal over the shared length returns ver2. For example, "1.2" against "1.2.5"
                // and identical versions both return ver2.
                return ver2;
            }
            catch (Exception ex)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Error, ex.Message);
                return null;
            }
        }

        public Result<bool> Initialize()
        {
            Result<bool> result = new Result<bool>();

            // Each CAD is probed under both its 32-bit and 64-bit keys when they are given. Either
            // key opening with OK counts as installed.
            foreach( Config.CADVersionHKEY cad in Config.Instance.CADVersion)
            {
                bool isInstalled = false;

                if (!string.IsNullOrEmpty(cad.x86HKEY))
                {
                    //32
                    Result<bool> resultx86 = RegisterHelper.Instance.OpenMachineHKEYPath(cad.x86HKEY);
                    if ( resultx86.State == ResultState.OK)
                    {
                        isInstalled = true;
                    }
                }

                if (!string.IsNullOrEmpty(cad.x64HKEY))
                {
                    //64
                    Result<bool> resultx64 = RegisterHelper.Instance.OpenMachineHKEYPath(cad.x64HKEY);
                    if (resultx64.State == ResultState.OK)
                    {
                        isInstalled = true;
                    }
                }

                // Dictionary.Add throws on a repeated key, so a duplicate CAD name in the config,
                // or a second Initialize call, raises ArgumentException.
                m_CADStatus.Add(cad.Name, isInstalled);

                if ( isInstalled)
                {
                    Logger.Instance.Write(LOGGER_STATE.State_Information, string.Format("{0} is installed.", cad.Name));
                }
                else
                {
                    Logger.Instance.Write(LOGGER_STATE.State_Information, string.Format("{0} is not installed.", cad.Name));
                }
            }

            foreach ( string key in Config.Instance.Programs.Keys)
            {
                Config.ProgConfig progConfig = Config.Instance.Programs[key];

                //check current prog whether installed
                Result<ProgEnv> resultCheck = CheckUpdateProgram(progConfig);
                if ( resultCheck.State == ResultState.OK)
                {
                    // Entries are keyed by the returned ProgConfig.Key, not by the key used in
                    // Config.Instance.Programs. A repeated Key makes Add throw.
                    m_ProgramEnv.Add(resultCheck.Value.Program.Key, resultCheck.Value);
                }
                else
                {
                    Logger.Instance.Write(LOGGER_STATE.State_Warnning, resultCheck.Message);
                }
            }

            return result;
        }

        protected Result<ProgEnv> CheckUpdateProgram( Config.ProgConfig prog)
        {
            Result<ProgEnv> result = new Result<ProgEnv>();

            ProgEnv env = new ProgEnv();
            env.Program = prog;

            string progHKEY = "";
            // The registry path is an installer prefix followed by prog.UID. A 32-bit system
            // always uses x86Installer; a 64-bit system uses x64Installer only for Core_64bit
            // programs and x86Installer for the rest.
            if ( !Program.Is64bitSystem)
            {
                //32 system
                progHKEY = string.Format("{0}{1}", Config.Instance.x86Installer, prog.UID);

                if (prog.Category == Config.ProgConfig.ProgramCategory.GML)
                {
                    string.Format("{0}{1}", Config.Instance.x86Installer, Config.Instance.GMLUID);
                }
                else
                {
                    string.Format("{0}{1}", Config.Instance.x86Installer, Config.Instance.GPLUID);
                }
            }
            else
            {
                //64 system
                if (prog.CoreType == Config.ProgConfig.CoreDigital.Core_64bit)
                {
                    //64
                    progHKEY = string.Format("{0}{1}", Config.Instance.x64Installer, prog.UID);
                    if (prog.Category == Config.ProgConfig.ProgramCategory.GML)
                    {
                        string.Format("{0}{1}", Config.Instance.x64Installer, Config.Instance.GMLUID);
                    }
                    else
                    {
                        string.Format("{0}{1}", Config.Instance.x64Installer, Config.Instance.GPLUID);
                    }
                }
                else
                {
                    //32
                    progHKEY = string.Format("{0}{1}", Config.Instance.x86Installer, prog.UID);

                    if (prog.Category == Config.ProgConfig.ProgramCategory.GML)
                    {
                        string.Format("{0}{1}", Config.Instance.x86Installer, Config.Instance.GMLUID);
                    }
                    else
                    {
                        string.Format("{0}{1}", Config.Instance.x86Installer, Config.Instance.GPLUID);
                    }
                }
            }

            Result<bool> resultOpen = RegisterHelper.Instance.OpenMachineHKEYPath(progHKEY);
            // The program counts as installed unless opening the key reports NG or returns false.
            if (resultOpen.State == ResultState.NG || !resultOpen.Value)
            {
                env.IsInstall = false;
            }
            else
            {
                env.IsInstall = true;
                //Get Version
                Result<string> resultGetVersion= RegisterHelper.Instance.GetMachineValue(progHKEY, "DisplayVersion");
                // DisplayVersion is read only for installed programs. If that read fails, Version
                // stays an empty string.
                if ( resultGetVersion.State == ResultState.OK)
                {
                    env.Version = resultGetVersion.Value;
                }
            }

            //Get install folder
            Result<string> resultInstallFolder = RegisterHelper.Instance.GetMachineValue(progHKEY, "InstallLocation");
            // InstallLocation is read whether or not the program counted as installed, and it is
            // stored with surrounding whitespace removed.
            if (resultInstallFolder.State == ResultState.OK)
            {
                env.InstallFolder = resultInstallFolder.Value.Trim();
            }

            // Copies the folder string as it is now, so a later change to WorkingFolder does not
            // reach environments already built.
            env.WorkingFolder = m_WorkingFolder;

            result.Value = env;
            return result;
        }
    }
}
