using System.Collections.Generic;

namespace AutoUpdate
{
    /// <summary>
    /// Builds the install tasks of one add-on item, one EXE task per core ("32bit", then "64bit")
    /// that this machine's CAD has and the item's ExecuteInfo describes. This common form serves
    /// NX and SolidWorks: a core exists when its registry key opens, and its folder is unknown.
    /// </summary>
    public class NewAddonTask : IFNewAddonTask
    {
        protected const string CORE_32BIT = "32bit";
        protected const string CORE_64BIT = "64bit";
        private const string PARAM_WORKING_FOLDER = "$WorkingFolder$";
        private const string PARAM_INSTALL_FOLDER = "$InstallFolder$";

        /// <summary>
        /// Never returns null. The list is empty when the CAD is not configured or no core applies.
        /// </summary>
        public List<UpdateTask> GetNewAddonTask(Config.CADAddon.CADAddonItem item)
        {
            List<UpdateTask> tasks = new List<UpdateTask>();
            Config.CADVersionHKEY cad = Config.Instance.GetCADAddonKey(item.CAD);
            if (cad == null)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Warnning, string.Format("Not found CAD version information: {0}", item.CAD));
                return tasks;
            }

            KeyValuePair<string, string> folders = GetCoreFolders(cad);
            AddTask(tasks, item, CORE_32BIT, folders.Key);
            AddTask(tasks, item, CORE_64BIT, folders.Value);
            return tasks;
        }

        /// <summary>
        /// Key is the 32bit folder and Value the 64bit folder. null marks a core this machine's
        /// CAD does not have; "" a core whose folder is unknown.
        /// </summary>
        protected virtual KeyValuePair<string, string> GetCoreFolders(Config.CADVersionHKEY cad)
        {
            return new KeyValuePair<string, string>(GetConfiguredCoreFolder(cad.x86HKEY), GetConfiguredCoreFolder(cad.x64HKEY));
        }

        /// <summary>
        /// null for a core whose key config leaves empty, else GetCoreFolder.
        /// </summary>
        private string GetConfiguredCoreFolder(string key)
        {
            return string.IsNullOrEmpty(key) ? null : GetCoreFolder(key);
        }

        /// <summary>
        /// Folder of the core installed under key, or null when key cannot be opened.
        /// </summary>
        protected virtual string GetCoreFolder(string key)
        {
            Result<bool> result = RegisterHelper.Instance.OpenMachineHKEYPath(key);
            if (result.State == ResultState.NG)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Warnning, string.Format("Not found CAD registry key: {0}", key));
                return null;
            }
            return "";
        }

        private void AddTask(List<UpdateTask> tasks, Config.CADAddon.CADAddonItem item, string core, string folder)
        {
            string executeKey = string.Format("{0}_{1}", item.Category, core);
            if (folder == null || !item.ExecuteInfo.ContainsKey(executeKey))
            {
                return;
            }

            Dictionary<string, string> execute = item.ExecuteInfo[executeKey];
            string file = execute["file"];
            string workingFolder = UpdateEnv.Instance.WorkingFolder;

            UpdateTask task = new UpdateTask();
            task.TaskType = Config.TaskConfig.TaskType.EXE;
            task.Name = item.Name;
            task.Version = execute["version"];
            task.AddonCoreType = core;

            // Same command rule as UpdateTaskManage.GetTask for EXE tasks.
            if (file.IndexOf(PARAM_WORKING_FOLDER) != -1 || file.IndexOf(PARAM_INSTALL_FOLDER) != -1)
            {
                task.Command = file.Replace(PARAM_WORKING_FOLDER, workingFolder).Replace(PARAM_INSTALL_FOLDER, folder);
            }
            else
            {
                task.Command = string.Format("{0}{1}", workingFolder, file);
            }

            // The quoted CAD folder, then the add-on's version parameter.
            if (string.IsNullOrEmpty(folder))
            {
                task.Parameters = item.ParamVersion.Trim();
            }
            else if (string.IsNullOrEmpty(item.ParamVersion))
            {
                task.Parameters = string.Format("\"{0}\"", folder);
            }
            else
            {
                task.Parameters = string.Format("\"{0}\" {1}", folder, item.ParamVersion);
            }

            tasks.Add(task);
        }
    }

    /// <summary>
    /// Catia keeps both cores under one key: the x64 key when configured, else the x86 key. Each
    /// subkey's OSNAME (INTEL or WIN64) tells the core and DEST_FOLDER its folder.
    /// </summary>
    public class CatiaNewAddonTask : NewAddonTask
    {
        protected override KeyValuePair<string, string> GetCoreFolders(Config.CADVersionHKEY cad)
        {
            string key = cad.Isx64HKEYValid ? cad.x64HKEY : cad.x86HKEY;
            if (string.IsNullOrEmpty(key))
            {
                return new KeyValuePair<string, string>(null, null);
            }

            Result<KeyValuePair<bool, bool>> coreResult = RegisterHelper.Instance.GetCATIACoreType(key);
            if (coreResult.State == ResultState.NG)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Warnning, string.Format("Get CATIA core type failed: {0}", coreResult.Message));
                return new KeyValuePair<string, string>(null, null);
            }

            Result<KeyValuePair<string, string>> folderResult = RegisterHelper.Instance.GetCATIAWorkingFolder(key);
            if (folderResult.State == ResultState.NG)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Warnning, string.Format("Get CATIA working folder failed: {0}", folderResult.Message));
                return new KeyValuePair<string, string>(null, null);
            }

            return new KeyValuePair<string, string>(
                coreResult.Value.Key ? folderResult.Value.Key : null,
                coreResult.Value.Value ? folderResult.Value.Value : null);
        }
    }

    /// <summary>
    /// ProE-CREO: the folder is the first InstallDir found below the core's key.
    /// </summary>
    public class ProENewAddonTask : NewAddonTask
    {
        protected override string GetCoreFolder(string key)
        {
            Result<List<string>> result = RegisterHelper.Instance.GetProEWorkingFolder(key);
            if (result.State == ResultState.NG)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Warnning, string.Format("Get ProE working folder failed: {0}", key));
                return null;
            }
            return result.Value[0];
        }
    }

    /// <summary>
    /// AutoCAD: the folder is the first AcadLocation found below the core's key.
    /// </summary>
    public class AutoCADNewAddonTask : NewAddonTask
    {
        protected override string GetCoreFolder(string key)
        {
            Result<string> result = RegisterHelper.Instance.GetAutoCADWorkingFolder(key);
            if (result.State == ResultState.NG)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Warnning, string.Format("Get AutoCAD working folder failed: {0}", key));
                return null;
            }
            return result.Value;
        }
    }
}
