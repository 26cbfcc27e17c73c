/*
 * Carries out one step of an update run and reports progress through a callback that receives the
 * caller's row object. A step either runs an external command and waits for it, writes a registry
 * value, checks a registry value, or runs an authorization command. Start is guarded by
 * IsCompleted, so a finished task only reports OK again. A failed version check clears completion
 * on the task just before it in UpdateTaskManage.Instance.Tasks, so the next run repeats that
 * step.
 */
using System;
using System.Diagnostics;

namespace AutoUpdate
{
    public class UpdateTask : IFTask
    {
        protected string m_Command = "";
        protected string m_Name = "";
        protected string m_Parameters = "";
        protected string m_Version = "";
        /// <summary>
        /// Opaque row object, passed back unchanged with every status report so the callback knows
        /// which row to update.
        /// </summary>
        protected object m_RowItem = null;
        protected string m_RegistryPath = "";
        protected string m_RegistryKey = "";
        /// <summary>
        /// For UpdateVersion this is the value written; for CheckVerion it is the expected value.
        /// </summary>
        protected string m_RegistryValue = "";
        /// <summary>
        /// May be null; every report checks it first, so a task with no callback still runs
        /// silently.
        /// </summary>
        protected fnRefreshStatus m_RefreshStatus = null;
        protected Config.TaskConfig.TaskType m_TaskType = Config.TaskConfig.TaskType.EXE;
        /// <summary>
        /// Set to true only on success. The public setter lets another task reset it, and Start
        /// reads it as a skip guard.
        /// </summary>
        protected bool m_IsCompleted = false;
        protected string m_AddonCategory = "";
        protected string m_AddonCoreType = "32bit";

        public string Command
        {
            set { m_Command = value; }
            get { return m_Command; }
        }

        public string Name
        {
            set { m_Name = value; }
            get { return m_Name; }
        }

        public string Parameters
        {
            set { m_Parameters = value; }
            get { return m_Parameters; }
        }

        public string Version
        {
            set { m_Version = value; }
            get { return m_Version; }
        }

        public object Row
        {
            set { m_RowItem = value; }
            get { return m_RowItem; }
        }

        public string RegistryPath
        {
            set { m_RegistryPath = value; }
            get { return m_RegistryPath; }
        }

        public string RegistryKey
        {
            set { m_RegistryKey = value; }
            get { return m_RegistryKey; }
        }

        public string RegistryValue
        {
            set { m_RegistryValue = value; }
            get { return m_RegistryValue; }
        }

        public fnRefreshStatus OnRefreshStatus
        {
            set { m_RefreshStatus = value; }
            get { return m_RefreshStatus; }
        }

        public Config.TaskConfig.TaskType TaskType
        {
            set { m_TaskType = value; }
            get { return m_TaskType; }
        }

        public bool IsCompleted
        {
            set { m_IsCompleted = value; }
            get { return m_IsCompleted; }
        }

        public string AddonCategory
        {
            set { m_AddonCategory = value; }
            get { return m_AddonCategory; }
        }

        public string AddonCoreType
        {
            set { m_AddonCoreType = value; }
            get { return m_AddonCoreType; }
        }

        /// <summary>
        /// The handlers attached for asynchronous reading of the child's output and error streams
        /// have empty bodies, so whatever those streams deliver is read and discarded.
        /// </summary>
        protected void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {

        }
        
        protected void ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {

        }

        /// <summary>
        /// The Exited handler has an empty body; Start learns that the process ended through
        /// WaitForExit instead.
        /// </summary>
        private void OnExeExited( object sender, EventArgs e)
        {

        }
        
        /// <summary>
        /// Blocks the calling thread until the step ends. The step is chosen by m_TaskType, and any
        /// type not matched in the switch does nothing.
        /// </summary>
        public void Start()
        {
            //判断此任务是否已经被执行过
            if ( m_IsCompleted)
            {
                //刷新状态成功状态
                if (m_RefreshStatus != null)
                {
                    m_RefreshStatus(m_RowItem, TaskStatus.OK, string.Format("Task {0} has been completed. And not neet execute.", m_Name));
                }

                return ;
            }

            switch(m_TaskType)
            {
                case Config.TaskConfig.TaskType.EXE:
                case Config.TaskConfig.TaskType.OCX:
                    Process cmd = new Process();
                    cmd.StartInfo.FileName = m_Command;
                    cmd.StartInfo.Arguments = m_Parameters;
                    // Redirecting standard streams requires UseShellExecute to be false.
                    // CreateNoWindow keeps a console window from appearing.
                    cmd.StartInfo.RedirectStandardInput = true;
                    cmd.StartInfo.RedirectStandardOutput = true;
                    cmd.StartInfo.RedirectStandardError = true;
                    cmd.StartInfo.CreateNoWindow = true;
                    cmd.StartInfo.UseShellExecute = false;

                    // Exited only fires when EnableRaisingEvents is true.
                    cmd.EnableRaisingEvents = true;
                    cmd.Exited += new EventHandler(OnExeExited);                    
                    cmd.OutputDataReceived += new DataReceivedEventHandler(OutputDataReceived);
                    cmd.ErrorDataReceived += new DataReceivedEventHandler(ErrorDataReceived);

                    if ( m_TaskType == Config.TaskConfig.TaskType.EXE)
                    {
                        Logger.Instance.Write(LOGGER_STATE.State_Debug, string.Format("Task (EXE) execute: {0}", m_Command));
                    }
                    else
                    {
                        Logger.Instance.Write(LOGGER_STATE.State_Debug, string.Format("Task (OCX) execute: {0} {1}", m_Command, m_Parameters));
                    }

                    try
                    {
                        Logger.Instance.Write(LOGGER_STATE.State_Information, string.Format("Task {0} running ...", m_Name));
                        if(m_RefreshStatus != null)
                        {
                            m_RefreshStatus(m_RowItem, TaskStatus.Running, string.Format("Task {0} running ...", m_Name));
                        }
                        
                        // A command that can't be launched throws here. The catch below reports NG
                        // and leaves the task incomplete, so a later run tries it again.
                        cmd.Start();

                        // Writes two empty lines to the child's standard input right after it
                        // starts. BeginOutputReadLine and BeginErrorReadLine must come after
                        // Start, or they throw.
                        cmd.StandardInput.WriteLine("");
                        cmd.StandardInput.WriteLine("");
                        cmd.BeginOutputReadLine();
                        cmd.BeginErrorReadLine();

                        // The exit code is never read, so any process that exits counts as
                        // completed.
                        cmd.WaitForExit();
                    }
                    catch ( Exception e)
                    {
                        Logger.Instance.Write(LOGGER_STATE.State_Error, e.Message);
                        //刷新状态为执行失败
                        if (m_RefreshStatus != null)
                        {
                            m_RefreshStatus(m_RowItem, TaskStatus.NG, string.Format("Task {0} failed with {1}", m_Name, e.Message));
                        }

                        //将此任务标记为未完成状态
                        m_IsCompleted = false;
                        return;
                    }
                    finally
                    {
                        // Runs on both paths, including the early return in the catch, and
                        // releases the process resources.
                        cmd.Close();
                    }

                    Logger.Instance.Write(LOGGER_STATE.State_Information, string.Format("Task {0} completed.", m_Name));

                    m_IsCompleted = true;

                    //刷新状态为执行成功
                    if (m_RefreshStatus != null)
                    {
                        m_RefreshStatus(m_RowItem, TaskStatus.OK, string.Format("Task {0} completed.", m_Name));
                    }
                    break;
                case Config.TaskConfig.TaskType.UpdateVersion:
                    //更新注册表中版本号
                    Result<bool> result = RegisterHelper.Instance.SetMachineValue(m_RegistryPath, m_RegistryKey, m_RegistryValue);
                    // Completion depends only on whether the registry write reports OK.
                    if ( result.State == ResultState.OK)
                    {
                        //更新 为成功
                        m_IsCompleted = true;
                        //刷新状态为执行成功
                        if (m_RefreshStatus != null)
                        {
                            m_RefreshStatus(m_RowItem, TaskStatus.OK, "Update version completed.");
                        }
                    }
                    else
                    {
                        m_IsCompleted = false;
                        //刷新状态为执行失败
                        if (m_RefreshStatus != null)
                        {
                            m_RefreshStatus(m_RowItem, TaskStatus.NG, "Update version failed.");
                        }

                    }
                    break;
                case Config.TaskConfig.TaskType.CheckVerion:
                    //检查注册表中的版本号是否一致
                    //获取要检查的版本号
                    Result<string> resultGet = RegisterHelper.Instance.GetMachineValue(m_RegistryPath, m_RegistryKey);
                    // The comparison is exact and case-sensitive, so "1.2.0" does not match "1.2".
                    if ( resultGet.State == ResultState.OK)
                    {
                        //比较当前的版本
                        if (resultGet.Value.Equals(m_RegistryValue))
                        {
                            //校验
                            m_IsCompleted = true;
                            //刷新状态为执行成功
                            if (m_RefreshStatus != null)
                            {
                                m_RefreshStatus(m_RowItem, TaskStatus.OK, "Check version completed.");
                            }
                        }
                        else
                        {
                            //刷新状态为执行失败
                            if (m_RefreshStatus != null)
                            {
                                m_RefreshStatus(m_RowItem, TaskStatus.NG, "Check version failed.");
                            }

                            //获取当前任务的序列号
                            int nIndex = UpdateTaskManage.Instance.Tasks.IndexOf(this);
                            //判断是否存在前一个任务
                            if (nIndex > 0 )
                            {
                                // Example: with tasks [installer, check], a failed check at index
                                // 1 resets the installer at index 0 and marks it NG, so the next
                                // Start runs the installer again. Index 0, or −1 when the task
                                // isn't in the list, skips this.
                                UpdateTaskManage.Instance.Tasks[nIndex - 1].IsCompleted = false;
                                UpdateTaskManage.Instance.Tasks[nIndex - 1].Refresh(TaskStatus.NG);
                            }
                        }
                    }
                    else
                    {
                        // A value that can't be read is handled like a mismatch: this task stays
                        // incomplete and its predecessor is reset.
                        m_IsCompleted = false;
                        //刷新状态为执行失败
                        if (m_RefreshStatus != null)
                        {
                            m_RefreshStatus(m_RowItem, TaskStatus.NG, "Check version failed.");
                        }

                        //获取当前任务的序列号
                        int nIndex = UpdateTaskManage.Instance.Tasks.IndexOf(this);
                        //判断是否存在前一个任务
                        if (nIndex > 0)
                        {
                            UpdateTaskManage.Instance.Tasks[nIndex - 1].IsCompleted = false;
                            UpdateTaskManage.Instance.Tasks[nIndex - 1].Refresh(TaskStatus.NG);
                        }
                    }
                    break;
                case Config.TaskConfig.TaskType.AUTH:
                    //获取校验命令
                    Result<string> resultAuth = AuthTask.ExecuteAuth(m_Command);
                    // Reports OK with resultAuth.Value as the message and marks the task completed
                    // without looking at resultAuth's state.
                    if (m_RefreshStatus != null)
                    {
                        m_RefreshStatus(m_RowItem, TaskStatus.OK, resultAuth.Value);
                    }

                    m_IsCompleted = true;
                    break;

            }
        }

        /// <summary>
        /// Reports a status with an empty message. A failing version check uses it to mark the
        /// preceding task NG.
        /// </summary>
        public void Refresh(TaskStatus status)
        {
            if (m_RefreshStatus != null)
            {
                m_RefreshStatus(m_RowItem, status, "");
            }
        }
    }
}
