/*
 * Builds and runs the ordered list of update steps that a program's configuration names for a
 * version. In the step string, commas separate sequential steps and a bar joins task numbers that
 * run together as a ParallelTask. GetTask turns each number into an UpdateTask, filling in the
 * program's working and install folders and choosing a command or registry location by task type.
 * Loaded tasks pile up in one shared list until Clear is called. Start runs them one after another
 * on the calling thread and stops early when Program.StopFlag is raised.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AutoUpdate
{
    public class UpdateTaskManage
    {
        /// <summary>
        /// Created on first read of Instance, so every caller loads into and runs the same task
        /// list.
        /// </summary>
        private static UpdateTaskManage m_Instance;
        private UpdateTaskManage() { }

        public static UpdateTaskManage Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new UpdateTaskManage();
                }
                return m_Instance;
            }
        }

        protected List<IFTask> m_Tasks = new List<IFTask>();
        public List<IFTask> Tasks
        {
            get { return m_Tasks; }
        }

        public void Clear()
        {
            m_Tasks.Clear();
        }

        /// <summary>
        /// Counts top-level entries of type UpdateVersion; a ParallelTask keeps its default
        /// UpdateVersion type, so each group counts once however many children it has.
        /// </summary>
        public int GetShowTasks()
        {
            int count = 0;
            foreach(IFTask task in m_Tasks)
            {
                if (task.TaskType == Config.TaskConfig.TaskType.UpdateVersion)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Paired with GetShowTasks to give done/total progress, e.g. 2 of 5.
        /// </summary>
        public int GetCompletedShowTasks()
        {
            int count = 0;
            foreach (IFTask task in m_Tasks)
            {
                if (task.TaskType == Config.TaskConfig.TaskType.UpdateVersion && task.IsCompleted)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// 加载当前版本的更新任务
        /// </summary>
        /// <param name="prog">程序</param>
        /// <param name="version">版本</param>
        public Result<bool> LoadTask(Config.ProgConfig prog, string version)
        {
            // Appends rather than replaces, so Clear must come first for a fresh list; when
            // parsing fails, nothing is added.
            Result<bool> result = new Result<bool>();
            Result<List<IFTask>> tmp_result = ParseTaskStep(prog, version);
            if (tmp_result.State == ResultState.NG)
            {
                result.SetError(tmp_result.Message);
            }
            else
            {
                foreach (IFTask task in tmp_result.Value)
                {
                    m_Tasks.Add(task);
                }
            }
            return result;
        }

        /// <summary>
        /// Same as the other LoadTask, but tags every loaded entry, parallel groups included, with
        /// addon_category.
        /// </summary>
        public Result<bool> LoadTask(Config.ProgConfig prog, string version, string addon_category)
        {
            Result<bool> result = new Result<bool>();
            Result<List<IFTask>> tmp_result = ParseTaskStep(prog, version);
            if (tmp_result.State == ResultState.NG)
            {
                result.SetError(tmp_result.Message);
            }
            else
            {
                foreach (IFTask task in tmp_result.Value)
                {
                    task.AddonCategory = addon_category;
                    m_Tasks.Add(task);
                }
            }
            return result;
        }

        /// <summary>
        /// Example: StepValue "1,2|3,5" yields [task 1, group(task 2, task 3), task 5]. Only a
        /// missing version makes the result NG. A number with no task, or a token that is not an
        /// integer, is logged as a warning and skipped, and a group left empty is dropped.
        /// </summary>
        protected Result<List<IFTask>> ParseTaskStep(Config.ProgConfig prog, string version)
        {
            Result<List<IFTask>> result = new Result<List<IFTask>>();
            result.Value = new List<IFTask>();
            if (!prog.Steps.ContainsKey(version))
            {
                result.SetError(string.Format("Not found program [{0}] update steps with version [{1}]. ", prog.Name, version));
                return result;
            }
            string[] tasks = prog.Steps[version].StepValue.Split(',');
            foreach (string task in tasks)
            {
                if (task.IndexOf('|') != -1)
                {
                    string[] parallel_tasks = task.Split('|');
                    ParallelTask parallel_group = new ParallelTask();
                    foreach (string pt in parallel_tasks)
                    {
                        int task_no = 0;
                        // int.TryParse with default styles accepts surrounding spaces, so "2 | 3"
                        // still parses.
                        if (int.TryParse(pt, out task_no))
                        {
                            Result<UpdateTask> tmp_task_result = GetTask(prog, task_no);
                            if (tmp_task_result.State == ResultState.NG)
                            {
                                Logger.Instance.Write(LOGGER_STATE.State_Warnning, string.Format("Error occured:{0} in {1}", tmp_task_result.Message, prog.Name));
                            }
                            else
                            {
                                parallel_group.AddTask(tmp_task_result.Value);
                            }
                        }
                        else
                        {
                            Logger.Instance.Write(LOGGER_STATE.State_Warnning, string.Format("Not found task that no of {0} in {1}", task, prog.Name));
                        }
                    }
                    if (parallel_group.Count > 0)
                    {
                        result.Value.Add(parallel_group);
                    }
                }
                else
                {
                    int task_no = 0;
                    if (int.TryParse(task, out task_no))
                    {
                        Result<UpdateTask> tmp_task_result = GetTask(prog, task_no);
                        if (tmp_task_result.State == ResultState.NG)
                        {
                            Logger.Instance.Write(LOGGER_STATE.State_Warnning, string.Format("Error occured:{0} in {1}", tmp_task_result.Message, prog.Name));
                        }
                        else
                        {
                            result.Value.Add(tmp_task_result.Value);
                        }
                    }
                    else
                    {
                        Logger.Instance.Write(LOGGER_STATE.State_Warnning, string.Format("Not found task that no of {0} in {1}", task, prog.Name));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Placeholders replaced with the folders of the program's environment in task parameters,
        /// file paths and registry paths.
        /// </summary>
        private const string PARAM_WORKING_FOLDER = "$WorkingFolder$";
        private const string PARAM_INSTALL_FOLDER = "$InstallFolder$";
        protected Result<UpdateTask> GetTask(Config.ProgConfig prog, int no)
        {
            Result<UpdateTask> result = new Result<UpdateTask>();
            // prog.Key selects the environment whose WorkingFolder and InstallFolder fill in the
            // placeholders below.
            UpdateEnv.ProgEnv env = UpdateEnv.Instance.GetProgramEnv(prog.Key).Value;
            if (!prog.Tasks.ContainsKey(no))
            {
                result.SetError(string.Format("Not found task with no: {0}", no));
                return result;
            }
            Config.TaskConfig task = prog.Tasks[no];
            result.Value = new UpdateTask();
            result.Value.Name = task.Name;
            result.Value.Version = task.Version;
            // Every occurrence is replaced, e.g. "/dir $InstallFolder$" with InstallFolder C:\App\
            // becomes "/dir C:\App\".
            string tmp_params = task.Parameters.Replace(PARAM_WORKING_FOLDER, env.WorkingFolder);
            tmp_params = tmp_params.Replace(PARAM_INSTALL_FOLDER, env.InstallFolder);
            result.Value.Parameters = tmp_params;
            result.Value.TaskType = task.Type;
            string command = "";
            switch (task.Type)
            {
                case Config.TaskConfig.TaskType.EXE:
                    if (task.File.IndexOf(PARAM_WORKING_FOLDER) != -1 || task.File.IndexOf(PARAM_INSTALL_FOLDER) != -1)
                    {
                        command = task.File.Replace(PARAM_WORKING_FOLDER, env.WorkingFolder);
                        command = command.Replace(PARAM_INSTALL_FOLDER, env.InstallFolder);
                    }
                    else
                    {
                        // A file without placeholders is taken as relative to WorkingFolder and
                        // joined with no separator added, e.g. C:\App\ and setup.exe give
                        // C:\App\setup.exe.
                        command = string.Format("{0}{1}", env.WorkingFolder, task.File);
                    }
                    break;
                case Config.TaskConfig.TaskType.OCX:
                    // OCX files are registered through regsvr32 with /s for silent mode; the file
                    // path replaces the parameters set above.
                    command = "regsvr32";
                    if (task.File.IndexOf(PARAM_WORKING_FOLDER) != -1 || task.File.IndexOf(PARAM_INSTALL_FOLDER) != -1)
                    {
                        result.Value.Parameters = task.File.Replace(PARAM_WORKING_FOLDER, env.WorkingFolder);
                        result.Value.Parameters = string.Format("/s {0}", result.Value.Parameters.Replace(PARAM_INSTALL_FOLDER, env.InstallFolder));
                    }
                    else
                    {
                        // A bare file name here is joined to InstallFolder, not to WorkingFolder
                        // as for EXE.
                        result.Value.Parameters = string.Format("/s {0}{1}", env.InstallFolder, task.File);
                    }
                    break;
                case Config.TaskConfig.TaskType.UpdateVersion:
                case Config.TaskConfig.TaskType.CheckVerion:
                    // On a 32-bit system the x86 installer root is used; on a 64-bit system the
                    // x64 root is chosen only for programs whose CoreType is Core_64bit.
                    if (!Program.Is64bitSystem)
                    {
                        result.Value.RegistryPath = string.Format(@"{0}{1}", Config.Instance.x86Installer, prog.UID);
                        result.Value.RegistryPath = result.Value.RegistryPath.Replace(PARAM_WORKING_FOLDER, env.WorkingFolder);
                        result.Value.RegistryPath = result.Value.RegistryPath.Replace(PARAM_INSTALL_FOLDER, env.InstallFolder);
                    }
                    else
                    {
                        if (prog.CoreType == Config.ProgConfig.CoreDigital.Core_64bit)
                        {
                            result.Value.RegistryPath = string.Format(@"{0}{1}", Config.Instance.x64Installer, prog.UID);
                        }
                        else 
                        {
                            result.Value.RegistryPath = string.Format(@"{0}{1}", Config.Instance.x86Installer, prog.UID);
                        }
                        result.Value.RegistryPath = result.Value.RegistryPath.Replace(PARAM_WORKING_FOLDER, env.WorkingFolder);
                        result.Value.RegistryPath = result.Value.RegistryPath.Replace(PARAM_INSTALL_FOLDER, env.InstallFolder);
                    }
                    result.Value.RegistryKey = task.RegistryKey;
                    result.Value.RegistryValue = task.RegisterValue;
                    break;
                // AUTH carries the install folder itself as its command; types not listed in this
                // switch keep an empty command.
                case Config.TaskConfig.TaskType.AUTH:
                    command = env.InstallFolder;
                    break;
            }
            result.Value.Command = command;
            return result;
        }

        /// <summary>
        /// Runs the tasks in list order on the caller's thread, and a ParallelTask blocks here
        /// until its children finish. StopFlag is checked only after each task returns, so a stop
        /// request lets the current task finish and skips the rest.
        /// </summary>
        public void Start(fnRefreshStatus refresh)
        {
            Program.StopFlag = false;
            foreach (IFTask task in m_Tasks)
            {
                // Assigned before Start so the task's first status report reaches the callback.
                task.OnRefreshStatus = refresh;
                task.Start();
                if (Program.StopFlag)
                {
                    break;
                }
            }
        }
    }


    /// <summary>
    /// ParallelTask treats Running as still in progress and counts any other status as a finished
    /// child.
    /// </summary>
    public enum TaskStatus
    {
        Running = 0,
        OK = 1,
        NG = 2
    }

    /// <summary>
    /// 执行任务状态反馈
    /// </summary>
    /// <param name="item">任务</param>
    /// <param name="status">状态</param>
    /// <param name="message">错误信息</param>
    public delegate void fnRefreshStatus(object item, TaskStatus status, string message);

    /// <summary>
    /// 可执行任务
    /// 可能包含多个依赖任务
    /// </summary>
    public interface IFTask
    {
        void Start();
        fnRefreshStatus OnRefreshStatus { set;}

        bool IsCompleted { get; set;}

        string AddonCategory { get; set;}

        Config.TaskConfig.TaskType TaskType { get; set;}

        void Refresh(TaskStatus status);
    }
}
