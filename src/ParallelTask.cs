/*
 * Runs a group of update tasks at the same time, each on its own thread, and blocks the caller
 * until the children have reported final statuses. Children report through OnTaskRefreshStatus,
 * which forwards each report and counts those that are not Running. When that count reaches the
 * number of children, a reset event is signalled and Start returns, marking the group completed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace AutoUpdate
{
    /// <summary>
    /// 依赖多个Task任务
    /// </summary>
    public class ParallelTask : IFTask
    {
        protected bool m_IsCompleted = false;
        public bool IsCompleted
        {
            get { return m_IsCompleted; }
            set { m_IsCompleted = value; }
        }

        protected string m_AddonCategory = "";
        public string AddonCategory
        {
            get { return m_AddonCategory; }
            set { m_AddonCategory = value; }
        }

        /// <summary>
        /// Defaults to UpdateVersion, so a group counts as one shown task in UpdateTaskManage's
        /// progress counts.
        /// </summary>
        protected Config.TaskConfig.TaskType m_TaskType = Config.TaskConfig.TaskType.UpdateVersion;
        public Config.TaskConfig.TaskType TaskType
        {
            get { return m_TaskType; }
            set { m_TaskType = value; }
        }
        protected List<UpdateTask> m_Tasks = new List<UpdateTask>();
        public void AddTask(UpdateTask task)
        {
            m_Tasks.Add(task);
        }

        public UpdateTask this[int idx]
        {
            get { return m_Tasks[idx]; }
        }

        public int Count
        {
            get { return m_Tasks.Count; }
        }

        /// <summary>
        /// 启动任务
        /// 启动线程开始执行任务
        /// 并且等待执行结果
        /// </summary>
        public void Start()
        {
            // The event is created signalled, so it must be reset before any thread starts, or
            // WaitOne would return at once.
            m_CompletedEvent.Reset();
            // A new run counts its children's reports from zero.
            CompletedTaskCount = 0;

            foreach (UpdateTask task in m_Tasks)
            {
                Thread thread = new Thread(WorkingThread);
                // Subscribed before the thread starts, so any report the child makes reaches this
                // group's counter.
                task.OnRefreshStatus += OnTaskRefreshStatus;
                thread.Start(task);
            }

            m_CompletedEvent.WaitOne();

            m_IsCompleted = true;
        }

        /// <summary>
        /// Shared by all child threads; it is incremented through Interlocked so that final reports
        /// arriving together are each counted.
        /// </summary>
        int CompletedTaskCount = 0;
        public void OnTaskRefreshStatus(object row, TaskStatus status, string message)
        {
            if (m_fnOnRefreshStatus != null)
            {
                m_fnOnRefreshStatus(row, status, message);
            }
            if (status != TaskStatus.Running)
            {
                Interlocked.Increment(ref CompletedTaskCount);
            }

            // Example: with three children, the third OK or NG report brings the count to 3 and
            // releases Start; Running reports never count.
            if (CompletedTaskCount == m_Tasks.Count)
            {
                m_CompletedEvent.Set();
            }
        }

        private void WorkingThread(object param)
        {
            UpdateTask task = param as UpdateTask; 
            task.Start();
        }

        protected fnRefreshStatus m_fnOnRefreshStatus;
        public fnRefreshStatus OnRefreshStatus
        {
            set
            {
                foreach (UpdateTask task in m_Tasks)
                {
                    task.OnRefreshStatus = value;
                }
            }
        }
        public void Refresh(TaskStatus status)
        {
        }
        /// <summary>
        /// Manual-reset, so once set it stays signalled until the next Start resets it.
        /// </summary>
        private ManualResetEvent m_CompletedEvent = new ManualResetEvent(true);
    }
}
