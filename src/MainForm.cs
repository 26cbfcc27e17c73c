/*
 * Runs a Windows Forms update window. On load it checks the OS version and detects the main
 * programs and CAD packages through Config and UpdateEnv. It then lays out one check box per
 * installed CAD and fills a grid from UpdateTaskManage's task list. Clicking update adds tasks for
 * the newly chosen add-ons and runs the manager on a worker thread, whose status callbacks drive
 * the row icons, the log and the progress bar. A background thread polls for an installer process,
 * and the shared checknx flag decides whether closing asks first. The right-hand grid and log are
 * in view only while the form is expanded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;

namespace AutoUpdate
{
    /// <summary>
    /// The form holds all update state through singletons (Config, UpdateEnv, UpdateTaskManage,
    /// Language, Program), so its methods mostly read and write those rather than fields of their
    /// own.
    /// </summary>
    public class MainForm : Form
    {
        #region SendMessage
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int message, IntPtr pParam, string data);
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        static int WM_SETTEXT = 0x000C;

        public enum ShowWindowCommands : int
        {
            /// <summary>
            /// Hides the window and activates another window.
            /// </summary>
            SW_HIDE = 0,
            /// <summary>
            /// Activates and displays a window. If the window is minimized or 
            /// maximized, the system restores it to its original size and position.
            /// An application should specify this flag when displaying the window 
            /// for the first time.
            /// </summary>
            SW_SHOWNORMAL = 1,
            /// <summary>
            /// Same as SW_SHOWNORMAL.
            /// </summary>
            SW_NORMAL = 1,
            /// <summary>
            /// Activates the window and displays it as a minimized window.
            /// </summary>
            SW_SHOWMINIMIZED = 2,
            /// <summary>
            /// Activates the window and displays it as a maximized window.
            /// </summary>
            SW_SHOWMAXIMIZED = 3,
            /// <summary>
            /// Same as SW_SHOWMAXIMIZED.
            /// </summary>
            SW_MAXIMIZE = 3,
            /// <summary>
            /// Displays a window in its most recent size and position. This value 
            /// is similar to the SW_SHOWNORMAL, except the window is not actived.
            /// </summary>
            SW_SHOWNOACTIVATE = 4,
            /// <summary>
            /// Activates the window and displays it in its current size and position.
            /// </summary>
            SW_SHOW = 5,
            /// <summary>
            /// Minimizes the specified window and activates the next top-level 
            /// window in the Z order.
            /// </summary>
            SW_MINIMIZE = 6,
            /// <summary>
            /// Displays the window as a minimized window. This value is similar to
            /// the SW_SHOWMINIMIZED, except the window is not activated.
            /// </summary>
            SW_SHOWMINNOACTIVE = 7,
            /// <summary>
            /// Displays the window in its current size and position. This value is 
            /// similar to the SW_SHOW, except the window is not activated.
            /// </summary>
            SW_SHOWNA = 8,
            /// <summary>
            /// Activates and displays the window. If the window is minimized or 
            /// maximized, the system restores it to its original size and position.
            /// An application should specify this flag when restoring a minimized window.
            /// </summary>
            SW_RESTORE = 9,
            /// <summary>
            /// Sets the show state based on the SW_* value specified in the 
            /// STARTUPINFO structure passed to the CreateProcess function by the 
            /// program that started the application.
            /// </summary>
            SW_SHOWDEFAULT = 10,
            /// <summary>
            /// Highest show command value.
            /// </summary>
            SW_MAX = 10
        }
        #endregion

        #region API
        /// <summary>
        /// Win32 ShellExecute returns a value greater than 32 on success; lbHelp_Click relies on
        /// that to try help files in turn.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile,
                                   string lpParameters, string lpDirectory, int nShowCmd);

        /// <summary>
        /// With the flags passed below, only the Z order changes; x, y, width and height are
        /// ignored.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int Width, int Height, int flags);

        /// <summary>
        /// Inserting at HWND_TOPMOST and then at HWND_NOTOPMOST raises the window above others
        /// without leaving it pinned on top.
        /// </summary>
        private const int HWND_TOPMOST = -1;
        private const int HWND_NOTOPMOST = -2;
        /// <summary>
        /// The value 3 is SWP_NOSIZE combined with SWP_NOMOVE, so SetWindowPos keeps the form's
        /// size and position.
        /// </summary>
        private const int TOPMOST_FLAGS = 3;
        #endregion

        /// <summary>
        /// Width of the expanded form, wide enough to show the grid and log that start at x 408.
        /// </summary>
        private const int FORM_MAX_WIDTH = 950;
        /// <summary>
        /// Gap kept right of btExpand when collapsed: 389 + 17 + 5 gives a 411 pixel wide form.
        /// </summary>
        private const int CONTROL_MARGIN = 5;
        private const int PROCESS_MARGIN = 5;
        /// <summary>
        /// Subtracted when the name column is sized to fill the grid, so the columns fit without a
        /// horizontal scroll bar.
        /// </summary>
        private const int GRIDVIEW_MARGIN = 3;
        /// <summary>
        /// Keys into Config.Instance.Programs and UpdateEnv.GetProgramEnv for the two main
        /// programs.
        /// </summary>
        public const string MAIN_PROGRAM_GML_KEY = "GML";
        public const string MAIN_PROGRAM_GPL_KEY = "GPL";
        public const string MAIN_PROGRAM_NAME = "main";
        /// <summary>
        /// These indices must match the column order given to dgvTask.Columns.AddRange in
        /// InitializeComponent.
        /// </summary>
        protected const int TASK_SERIAL_COL = 0;
        protected const int TASK_NAME_COL = 1;
        protected const int TASK_VERSION_COL = 2;
        protected const int TASK_STATUS_COL = 3;
        /// <summary>
        /// Size of each status icon, used to centre it inside its status cell.
        /// </summary>
        protected const int STATUS_IMAGE_WIDTH = 16;
        protected const int STATUS_IMAGE_HEIGHT = 16;

        private System.ComponentModel.IContainer components;
        private TextBox txtLog;
        private DataGridView dgvTask;
        private Button btExpand;
        private MEXLable lbHelp;
        private MEXLable lbNX;
        private MEXLable lbChn;
        private MEXLable lbUpdateMessage;
        private MEXLable lbJp;
        private MEXLable lbEn;
        private MEXLable lbTask;
        private Label lbSelectCAD;
        private Label lbLine;
        private MEXLable lbSolidWorks;
        private MEXLable lbCatia;
        private MEXLable lbAutoCAD;
        private MEXLable lbProE;
        private Label lbPercent;
        private MEXLable lbLog;
        private MEXLable lbUpdate;
        private DataGridViewTextBoxColumn colSerialNo;
        private DataGridViewTextBoxColumn colTask;
        private DataGridViewTextBoxColumn colVersion;
        private DataGridViewTextBoxColumn colStatus;
        private DataGridViewTextBoxColumn colMargin;
        private PictureBox picLogo;
        private Label lbNoFoundVer;
        private LinkLabel lnkFirst;
        private ProgressBar progress;
        private MEXLable lbExport;
        private Label lbExport1;
        private Label lbNoUpdate;

        /// <summary>
        /// Starts set, so the first WriteLog does not block; it is reset only while a message is
        /// being appended.
        /// </summary>
        private ManualResetEvent m_SyncLog = new ManualResetEvent(true);
        /// <summary>
        /// Keyed by CAD name, holds whether each CAD check box was enabled before an update run;
        /// ReleaseCheckBoxStatus restores from it.
        /// </summary>
        private Dictionary<string, bool> m_CheckBoxStatus = new Dictionary<string, bool>();
        /// <summary>
        /// Set to 1 by the NX poll thread, by a confirmed close or by a completed run. A value of 1
        /// ends the poll loop and suppresses the close confirmation.
        /// </summary>
        private int checknx = 0;

        #region InitializeComponent
        /// <summary>
        /// Disposes the designer's component container before the base form releases its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout. The left column, about 400 pixels wide, holds the language
        /// buttons, the CAD check boxes, the progress bar and the update button. The right part,
        /// from x 408, holds the task grid, the export buttons and the log, and is shown only after
        /// DoExpand widens the form. Texts set here are replaced by SetLanguage at load.
        /// </summary>
        private void InitializeComponent()
        {
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle6 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle4 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle5 = new DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.txtLog = new System.Windows.Forms.TextBox();
            this.dgvTask = new System.Windows.Forms.DataGridView();
            this.colSerialNo = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colTask = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colVersion = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colMargin = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.btExpand = new System.Windows.Forms.Button();
            this.lbSelectCAD = new System.Windows.Forms.Label();
            this.lbLine = new System.Windows.Forms.Label();
            this.lbPercent = new System.Windows.Forms.Label();
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.lbNoFoundVer = new System.Windows.Forms.Label();
            this.lnkFirst = new System.Windows.Forms.LinkLabel();
            this.progress = new System.Windows.Forms.ProgressBar();
            this.lbExport1 = new System.Windows.Forms.Label();
            this.lbNoUpdate = new System.Windows.Forms.Label();
            this.lbExport = new AutoUpdate.MEXLable();
            this.lbUpdate = new AutoUpdate.MEXLable();
            this.lbLog = new AutoUpdate.MEXLable();
            this.lbProE = new AutoUpdate.MEXLable();
            this.lbAutoCAD = new AutoUpdate.MEXLable();
            this.lbCatia = new AutoUpdate.MEXLable();
            this.lbSolidWorks = new AutoUpdate.MEXLable();
            this.lbTask = new AutoUpdate.MEXLable();
            this.lbJp = new AutoUpdate.MEXLable();
            this.lbUpdateMessage = new AutoUpdate.MEXLable();
            this.lbEn = new AutoUpdate.MEXLable();
            this.lbChn = new AutoUpdate.MEXLable();
            this.lbNX = new AutoUpdate.MEXLable();
            this.lbHelp = new AutoUpdate.MEXLable();
            ((System.ComponentModel.ISupportInitialize)(this.dgvTask)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // txtLog
            // 
            this.txtLog.BackColor = System.Drawing.Color.LightGray;
            this.txtLog.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtLog.ForeColor = System.Drawing.Color.Blue;
            this.txtLog.Location = new System.Drawing.Point(407, 375);
            this.txtLog.Margin = new System.Windows.Forms.Padding(5, 3, 3, 3);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLog.Size = new System.Drawing.Size(537, 171);
            this.txtLog.TabIndex = 5;
            // 
            // dgvTask
            // 
            this.dgvTask.AllowUserToAddRows = false;
            this.dgvTask.AllowUserToDeleteRows = false;
            this.dgvTask.AllowUserToResizeColumns = false;
            this.dgvTask.AllowUserToResizeRows = false;
            this.dgvTask.BackgroundColor = System.Drawing.Color.White;
            this.dgvTask.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvTask.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colSerialNo,
            this.colTask,
            this.colVersion,
            this.colStatus,
            this.colMargin});
            this.dgvTask.Location = new System.Drawing.Point(408, 53);
            this.dgvTask.MultiSelect = false;
            this.dgvTask.Name = "dgvTask";
            this.dgvTask.ReadOnly = true;
            this.dgvTask.RowHeadersVisible = false;
            this.dgvTask.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            this.dgvTask.RowTemplate.Height = 23;
            this.dgvTask.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.dgvTask.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvTask.ShowCellErrors = false;
            this.dgvTask.ShowEditingIcon = false;
            this.dgvTask.ShowRowErrors = false;
            this.dgvTask.Size = new System.Drawing.Size(536, 279);
            this.dgvTask.TabIndex = 6;
            this.dgvTask.Scroll += new System.Windows.Forms.ScrollEventHandler(this.dgvTask_Scroll);
            // 
            // colSerialNo
            // 
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.colSerialNo.DefaultCellStyle = dataGridViewCellStyle3;
            this.colSerialNo.HeaderText = "No";
            this.colSerialNo.Name = "colSerialNo";
            this.colSerialNo.ReadOnly = true;
            this.colSerialNo.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.colSerialNo.Width = 40;
            // 
            // colTask
            // 
            dataGridViewCellStyle6.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.colTask.DefaultCellStyle = dataGridViewCellStyle6;
            this.colTask.HeaderText = "Task";
            this.colTask.Name = "colTask";
            this.colTask.ReadOnly = true;
            this.colTask.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.colTask.Width = 360;
            // 
            // colVersion
            // 
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.colVersion.DefaultCellStyle = dataGridViewCellStyle4;
            this.colVersion.HeaderText = "Version";
            this.colVersion.Name = "colVersion";
            this.colVersion.ReadOnly = true;
            this.colVersion.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // colStatus
            // 
            dataGridViewCellStyle5.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.colStatus.DefaultCellStyle = dataGridViewCellStyle5;
            this.colStatus.HeaderText = "Status";
            this.colStatus.Name = "colStatus";
            this.colStatus.ReadOnly = true;
            this.colStatus.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colStatus.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // colMargin
            // 
            this.colMargin.HeaderText = "Margin";
            this.colMargin.Name = "colMargin";
            this.colMargin.ReadOnly = true;
            this.colMargin.Visible = false;
            // 
            // btExpand
            // 
            this.btExpand.Location = new System.Drawing.Point(389, 210);
            this.btExpand.Name = "btExpand";
            this.btExpand.Size = new System.Drawing.Size(17, 103);
            this.btExpand.TabIndex = 7;
            this.btExpand.Text = ">";
            this.btExpand.UseVisualStyleBackColor = true;
            this.btExpand.Click += new System.EventHandler(this.btExpand_Click);
            // 
            // lbSelectCAD
            // 
            this.lbSelectCAD.Font = new System.Drawing.Font("微软雅黑", 15.75F);
            this.lbSelectCAD.Location = new System.Drawing.Point(2, 106);
            this.lbSelectCAD.Name = "lbSelectCAD";
            this.lbSelectCAD.Size = new System.Drawing.Size(400, 38);
            this.lbSelectCAD.TabIndex = 14;
            this.lbSelectCAD.Text = "选择要对接的CAD系统";
            this.lbSelectCAD.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbLine
            // 
            this.lbLine.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.lbLine.Location = new System.Drawing.Point(17, 145);
            this.lbLine.Name = "lbLine";
            this.lbLine.Size = new System.Drawing.Size(360, 1);
            this.lbLine.TabIndex = 15;
            this.lbLine.Text = "label4";
            // 
            // lbPercent
            // 
            this.lbPercent.Font = new System.Drawing.Font("微软雅黑", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbPercent.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(1)))), ((int)(((byte)(115)))), ((int)(((byte)(199)))));
            this.lbPercent.Location = new System.Drawing.Point(320, 415);
            this.lbPercent.Name = "lbPercent";
            this.lbPercent.Size = new System.Drawing.Size(82, 34);
            this.lbPercent.TabIndex = 18;
            this.lbPercent.Text = "0/10";
            this.lbPercent.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // picLogo
            // 
            this.picLogo.BackColor = System.Drawing.Color.Transparent;
            this.picLogo.Cursor = System.Windows.Forms.Cursors.Hand;
            this.picLogo.Image = global::AutoUpdate.Properties.Resources.logo1;
            this.picLogo.Location = new System.Drawing.Point(20, 491);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(215, 50);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.picLogo.TabIndex = 22;
            this.picLogo.TabStop = false;
            this.picLogo.Click += new System.EventHandler(this.picLogo_Click);
            this.picLogo.MouseEnter += new System.EventHandler(this.picLogo_MouseEnter);
            this.picLogo.MouseLeave += new System.EventHandler(this.picLogo_MouseLeave);
            // 
            // lbNoFoundVer
            // 
            this.lbNoFoundVer.Font = new System.Drawing.Font("微软雅黑", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbNoFoundVer.Location = new System.Drawing.Point(2, 237);
            this.lbNoFoundVer.Name = "lbNoFoundVer";
            this.lbNoFoundVer.Size = new System.Drawing.Size(400, 19);
            this.lbNoFoundVer.TabIndex = 23;
            this.lbNoFoundVer.Text = "未找到匹配版本: Mold EX-Press Mold 3.0";
            this.lbNoFoundVer.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbNoFoundVer.Visible = false;
            // 
            // lnkFirst
            // 
            this.lnkFirst.Font = new System.Drawing.Font("微软雅黑", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lnkFirst.Location = new System.Drawing.Point(2, 256);
            this.lnkFirst.Name = "lnkFirst";
            this.lnkFirst.Size = new System.Drawing.Size(400, 19);
            this.lnkFirst.TabIndex = 24;
            this.lnkFirst.TabStop = true;
            this.lnkFirst.Text = "点击申请";
            this.lnkFirst.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lnkFirst.Visible = false;
            this.lnkFirst.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkFirst_LinkClicked);
            // 
            // progress
            // 
            this.progress.Location = new System.Drawing.Point(3, 447);
            this.progress.Name = "progress";
            this.progress.Size = new System.Drawing.Size(400, 35);
            this.progress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progress.TabIndex = 25;
            // 
            // lbExport1
            // 
            this.lbExport1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(240)))), ((int)(((byte)(240)))));
            this.lbExport1.Font = new System.Drawing.Font("微软雅黑", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbExport1.ForeColor = System.Drawing.Color.Black;
            this.lbExport1.Location = new System.Drawing.Point(799, 334);
            this.lbExport1.Name = "lbExport1";
            this.lbExport1.Size = new System.Drawing.Size(128, 38);
            this.lbExport1.TabIndex = 27;
            this.lbExport1.Text = "Export";
            this.lbExport1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbExport1.Click += new System.EventHandler(this.lbExport1_Click);
            this.lbExport1.MouseLeave += new System.EventHandler(this.lbExport1_MouseLeave);
            this.lbExport1.MouseHover += new System.EventHandler(this.lbExport1_MouseHover);
            // 
            // lbNoUpdate
            // 
            this.lbNoUpdate.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbNoUpdate.Location = new System.Drawing.Point(2, 229);
            this.lbNoUpdate.Name = "lbNoUpdate";
            this.lbNoUpdate.Size = new System.Drawing.Size(400, 43);
            this.lbNoUpdate.TabIndex = 28;
            this.lbNoUpdate.Text = "Mold EX-Press is up to the date.";
            this.lbNoUpdate.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbNoUpdate.Visible = false;
            // 
            // lbExport
            // 
            this.lbExport.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(47)))), ((int)(((byte)(137)))), ((int)(((byte)(252)))));
            this.lbExport.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbExport.Checked = false;
            this.lbExport.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lbExport.Font = new System.Drawing.Font("微软雅黑", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbExport.ForeColor = System.Drawing.Color.White;
            this.lbExport.Location = new System.Drawing.Point(651, 334);
            this.lbExport.Margin = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.lbExport.Name = "lbExport";
            this.lbExport.Size = new System.Drawing.Size(128, 38);
            this.lbExport.State = AutoUpdate.MEXLABEL_STATE.Button;
            this.lbExport.TabIndex = 26;
            this.lbExport.Text = "Export";
            this.lbExport.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbExport.Visible = false;
            this.lbExport.Click += new System.EventHandler(this.lbExport_Click);
            // 
            // lbUpdate
            // 
            this.lbUpdate.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(47)))), ((int)(((byte)(137)))), ((int)(((byte)(252)))));
            this.lbUpdate.Checked = false;
            this.lbUpdate.Font = new System.Drawing.Font("微软雅黑", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbUpdate.ForeColor = System.Drawing.Color.White;
            this.lbUpdate.Location = new System.Drawing.Point(261, 494);
            this.lbUpdate.Margin = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.lbUpdate.Name = "lbUpdate";
            this.lbUpdate.Size = new System.Drawing.Size(138, 41);
            this.lbUpdate.State = AutoUpdate.MEXLABEL_STATE.Button;
            this.lbUpdate.TabIndex = 10;
            this.lbUpdate.Text = "点击升级";
            this.lbUpdate.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbUpdate.Click += new System.EventHandler(this.lbUpdate_Click);
            // 
            // lbLog
            // 
            this.lbLog.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(47)))), ((int)(((byte)(137)))), ((int)(((byte)(252)))));
            this.lbLog.Checked = false;
            this.lbLog.Font = new System.Drawing.Font("微软雅黑", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbLog.ForeColor = System.Drawing.Color.White;
            this.lbLog.Location = new System.Drawing.Point(408, 332);
            this.lbLog.Margin = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.lbLog.Name = "lbLog";
            this.lbLog.Padding = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.lbLog.Size = new System.Drawing.Size(536, 43);
            this.lbLog.State = AutoUpdate.MEXLABEL_STATE.Static;
            this.lbLog.TabIndex = 20;
            this.lbLog.Text = "mexLable7";
            this.lbLog.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbProE
            // 
            this.lbProE.BackColor = System.Drawing.Color.Transparent;
            this.lbProE.Checked = false;
            this.lbProE.Font = new System.Drawing.Font("微软雅黑", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbProE.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lbProE.Location = new System.Drawing.Point(17, 365);
            this.lbProE.Margin = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.lbProE.Name = "lbProE";
            this.lbProE.Size = new System.Drawing.Size(360, 40);
            this.lbProE.State = AutoUpdate.MEXLABEL_STATE.Check;
            this.lbProE.TabIndex = 9;
            this.lbProE.Text = "NX 4-11";
            this.lbProE.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbAutoCAD
            // 
            this.lbAutoCAD.BackColor = System.Drawing.Color.Transparent;
            this.lbAutoCAD.Checked = false;
            this.lbAutoCAD.Font = new System.Drawing.Font("微软雅黑", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbAutoCAD.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lbAutoCAD.Location = new System.Drawing.Point(17, 314);
            this.lbAutoCAD.Margin = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.lbAutoCAD.Name = "lbAutoCAD";
            this.lbAutoCAD.Size = new System.Drawing.Size(360, 40);
            this.lbAutoCAD.State = AutoUpdate.MEXLABEL_STATE.Check;
            this.lbAutoCAD.TabIndex = 8;
            this.lbAutoCAD.Text = "NX 4-11";
            this.lbAutoCAD.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbCatia
            // 
            this.lbCatia.BackColor = System.Drawing.Color.Transparent;
            this.lbCatia.Checked = false;
            this.lbCatia.Font = new System.Drawing.Font("微软雅黑", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbCatia.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lbCatia.Location = new System.Drawing.Point(17, 261);
            this.lbCatia.Margin = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.lbCatia.Name = "lbCatia";
            this.lbCatia.Size = new System.Drawing.Size(360, 40);
            this.lbCatia.State = AutoUpdate.MEXLABEL_STATE.Check;
            this.lbCatia.TabIndex = 7;
            this.lbCatia.Text = "NX 4-11";
            this.lbCatia.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbSolidWorks
            // 
            this.lbSolidWorks.BackColor = System.Drawing.Color.Transparent;
            this.lbSolidWorks.Checked = false;
            this.lbSolidWorks.Font = new System.Drawing.Font("微软雅黑", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbSolidWorks.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lbSolidWorks.Location = new System.Drawing.Point(17, 209);
            this.lbSolidWorks.Margin = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.lbSolidWorks.Name = "lbSolidWorks";
            this.lbSolidWorks.Size = new System.Drawing.Size(360, 40);
            this.lbSolidWorks.State = AutoUpdate.MEXLABEL_STATE.Check;
            this.lbSolidWorks.TabIndex = 6;
            this.lbSolidWorks.Text = "NX 4-11";
            this.lbSolidWorks.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbTask
            // 
            this.lbTask.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(47)))), ((int)(((byte)(137)))), ((int)(((byte)(252)))));
            this.lbTask.Checked = false;
            this.lbTask.Font = new System.Drawing.Font("微软雅黑", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbTask.ForeColor = System.Drawing.Color.White;
            this.lbTask.Location = new System.Drawing.Point(409, 1);
            this.lbTask.Margin = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.lbTask.Name = "lbTask";
            this.lbTask.Padding = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.lbTask.Size = new System.Drawing.Size(534, 53);
            this.lbTask.State = AutoUpdate.MEXLABEL_STATE.Static;
            this.lbTask.TabIndex = 13;
            this.lbTask.Text = "mexLable7";
            this.lbTask.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbJp
            // 
            this.lbJp.BackColor = System.Drawing.Color.White;
            this.lbJp.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbJp.Checked = false;
            this.lbJp.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbJp.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lbJp.Location = new System.Drawing.Point(328, 61);
            this.lbJp.Margin = new System.Windows.Forms.Padding(0);
            this.lbJp.Name = "lbJp";
            this.lbJp.Size = new System.Drawing.Size(30, 30);
            this.lbJp.State = AutoUpdate.MEXLABEL_STATE.Radio;
            this.lbJp.TabIndex = 3;
            this.lbJp.Text = "あ";
            this.lbJp.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbUpdateMessage
            // 
            this.lbUpdateMessage.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(47)))), ((int)(((byte)(137)))), ((int)(((byte)(252)))));
            this.lbUpdateMessage.Checked = false;
            this.lbUpdateMessage.Font = new System.Drawing.Font("微软雅黑", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbUpdateMessage.ForeColor = System.Drawing.Color.White;
            this.lbUpdateMessage.Location = new System.Drawing.Point(-3, 1);
            this.lbUpdateMessage.Margin = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.lbUpdateMessage.Name = "lbUpdateMessage";
            this.lbUpdateMessage.Padding = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.lbUpdateMessage.Size = new System.Drawing.Size(412, 53);
            this.lbUpdateMessage.State = AutoUpdate.MEXLABEL_STATE.Static;
            this.lbUpdateMessage.TabIndex = 11;
            this.lbUpdateMessage.Text = "mexLable4";
            this.lbUpdateMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbEn
            // 
            this.lbEn.BackColor = System.Drawing.Color.White;
            this.lbEn.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbEn.Checked = false;
            this.lbEn.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbEn.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lbEn.Location = new System.Drawing.Point(366, 61);
            this.lbEn.Margin = new System.Windows.Forms.Padding(0);
            this.lbEn.Name = "lbEn";
            this.lbEn.Size = new System.Drawing.Size(30, 30);
            this.lbEn.State = AutoUpdate.MEXLABEL_STATE.Radio;
            this.lbEn.TabIndex = 4;
            this.lbEn.Text = "EN";
            this.lbEn.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbChn
            // 
            this.lbChn.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(47)))), ((int)(((byte)(137)))), ((int)(((byte)(252)))));
            this.lbChn.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbChn.Checked = true;
            this.lbChn.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbChn.ForeColor = System.Drawing.Color.White;
            this.lbChn.Location = new System.Drawing.Point(290, 61);
            this.lbChn.Margin = new System.Windows.Forms.Padding(0);
            this.lbChn.Name = "lbChn";
            this.lbChn.Size = new System.Drawing.Size(30, 30);
            this.lbChn.State = AutoUpdate.MEXLABEL_STATE.Radio;
            this.lbChn.TabIndex = 2;
            this.lbChn.Text = "中";
            this.lbChn.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbNX
            // 
            this.lbNX.BackColor = System.Drawing.Color.Transparent;
            this.lbNX.Checked = false;
            this.lbNX.Font = new System.Drawing.Font("微软雅黑", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbNX.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lbNX.Location = new System.Drawing.Point(17, 161);
            this.lbNX.Margin = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.lbNX.Name = "lbNX";
            this.lbNX.Size = new System.Drawing.Size(360, 40);
            this.lbNX.State = AutoUpdate.MEXLABEL_STATE.Check;
            this.lbNX.TabIndex = 5;
            this.lbNX.Text = "NX 4-11";
            this.lbNX.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbHelp
            // 
            this.lbHelp.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(47)))), ((int)(((byte)(137)))), ((int)(((byte)(252)))));
            this.lbHelp.Checked = false;
            this.lbHelp.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbHelp.ForeColor = System.Drawing.Color.White;
            this.lbHelp.Location = new System.Drawing.Point(5, 61);
            this.lbHelp.Margin = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.lbHelp.Name = "lbHelp";
            this.lbHelp.Size = new System.Drawing.Size(62, 31);
            this.lbHelp.State = AutoUpdate.MEXLABEL_STATE.Button;
            this.lbHelp.TabIndex = 1;
            this.lbHelp.Text = "帮助";
            this.lbHelp.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbHelp.Click += new System.EventHandler(this.lbHelp_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(943, 550);
            this.Controls.Add(this.btExpand);
            this.Controls.Add(this.lbNoUpdate);
            this.Controls.Add(this.lbExport1);
            this.Controls.Add(this.lbExport);
            this.Controls.Add(this.progress);
            this.Controls.Add(this.lnkFirst);
            this.Controls.Add(this.lbNoFoundVer);
            this.Controls.Add(this.picLogo);
            this.Controls.Add(this.lbUpdate);
            this.Controls.Add(this.lbLog);
            this.Controls.Add(this.lbPercent);
            this.Controls.Add(this.lbProE);
            this.Controls.Add(this.lbAutoCAD);
            this.Controls.Add(this.lbCatia);
            this.Controls.Add(this.lbSolidWorks);
            this.Controls.Add(this.lbLine);
            this.Controls.Add(this.lbSelectCAD);
            this.Controls.Add(this.lbTask);
            this.Controls.Add(this.lbJp);
            this.Controls.Add(this.lbUpdateMessage);
            this.Controls.Add(this.lbEn);
            this.Controls.Add(this.lbChn);
            this.Controls.Add(this.lbNX);
            this.Controls.Add(this.lbHelp);
            this.Controls.Add(this.dgvTask);
            this.Controls.Add(this.txtLog);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BRAVITRO AutoUpdate Tool";
            ((System.ComponentModel.ISupportInitialize)(this.dgvTask)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Applies settings that depend on the installed programs and wires the custom check boxes
        /// to their handlers. This must run after InitializeComponent because it uses the controls
        /// created there.
        /// </summary>
        public MainForm()
        {            
            InitializeComponent();

            // The lbProE box is shown only if GML is installed, and hidden when only GPL is.
            // LayoutCAD later applies the same GPL rule again.
            if (Config.Instance.GMLInstalled)
            {
                this.lbProE.Visible = true;
            }
            else if (Config.Instance.GPLInstalled)
            {
                this.lbProE.Visible = false;
            }

            // Lets the worker thread in RunningThreading change controls directly without the
            // cross-thread exception WinForms would otherwise raise.
            Control.CheckForIllegalCrossThreadCalls = false;
            // Every CAD box shares one handler, which only re-evaluates whether the update button
            // is enabled.
            lbNX.OnChecked += new fnOnChecked(OnCADChecked);
            lbSolidWorks.OnChecked += new fnOnChecked(OnCADChecked);
            lbCatia.OnChecked += new fnOnChecked(OnCADChecked);
            lbProE.OnChecked += new fnOnChecked(OnCADChecked);
            lbAutoCAD.OnChecked += new fnOnChecked(OnCADChecked);

            lbChn.OnChecked += new fnOnChecked(OnLanguageClick);
            // The Tag holds the culture code that OnLanguageClick copies into
            // Program.CurrentLanguage.
            lbChn.Tag = "zh-CN";
            lbJp.OnChecked += new fnOnChecked(OnLanguageClick);
            lbJp.Tag = "ja-JP";
            lbEn.OnChecked += new fnOnChecked(OnLanguageClick);
            lbEn.Tag = "en-US";

            lbExport.SetBKAndSelColor(Color.White, Color.FromArgb(255, 47, 137, 252));
            lbExport.ForeColor = Color.Black;
        }

        /// <summary>
        /// Makes the three language boxes act as radio buttons. The sender is checked, becomes the
        /// current language and relabels the form, and the other two are unchecked.
        /// </summary>
        private void OnLanguageClick(object sender, EventArgs e)
        {
            MEXLable[] arylb = new MEXLable[3] { lbChn, lbJp, lbEn };
            foreach (var lb in arylb)
            {
                if (sender.Equals(lb))
                {
                    lb.Checked = true;
                    Program.CurrentLanguage = lb.Tag as string;
                    SetLanguage(Program.CurrentLanguage);
                }
                else
                {
                    lb.Checked = false;
                }
            }
        }

        /// <summary>
        /// Enables the update button when at least one CAD box is checked, or when tasks are
        /// already loaded even with none checked.
        /// </summary>
        private void OnCADChecked(object sender, EventArgs e)
        {
            bool bEnable = lbNX.Checked || lbSolidWorks.Checked || lbCatia.Checked || lbProE.Checked || lbAutoCAD.Checked;

            bEnable = bEnable || UpdateTaskManage.Instance.Tasks.Count > 0;
            lbUpdate.Enabled = bEnable;
        }

        /// <summary>
        /// Appends a line to the on-screen log and scrolls to the end. Other methods call it for
        /// every status message.
        /// </summary>
        private void WriteLog(string msg)
        {
            // Waits for the gate, then closes it while appending. The finally block reopens it, so
            // a failed append does not block later writers.
            m_SyncLog.WaitOne();
            m_SyncLog.Reset();
            try
            {
                txtLog.Text += msg;
                txtLog.Text += "\r\n";
                txtLog.Focus();
                // Moving the caret to the end before ScrollToCaret keeps the newest line in view.
                txtLog.Select(txtLog.TextLength, 0);
                txtLog.ScrollToCaret();
            }
            catch(Exception ex)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Error, ex.Message);
            }
            finally
            {
                m_SyncLog.Set();
            }
            // Pumps pending messages so the log repaints during long loops in OnLoad.
            Application.DoEvents();
        }

        /// <summary>
        /// Maps a CAD name from the configuration to its check box. Names must match exactly
        /// (case-sensitive); any other name gives null, which OnLoad checks for.
        /// </summary>
        private MEXLable FindCADCheckBox(string name)
        {
            if (name.Equals("NX")) { return lbNX; }
            else if (name.Equals("SolidWorks")) { return lbSolidWorks; }
            else if (name.Equals("Catia")) { return lbCatia; }
            else if (name.Equals("ProE-CREO")) { return lbProE; }
            else if (name.Equals("AutoCAD")) { return lbAutoCAD; }

            return null;
        }

        /// <summary>
        /// Relabels every visible text for the given culture code through Language.Instance. It
        /// runs at load and again on each language click.
        /// </summary>
        private void SetLanguage(string lang)
        {
            this.Text                           = Language.Instance.GetLanguage("MF_TITLE", lang);
            this.lbUpdateMessage.Text             = Language.Instance.GetLanguage("MF_PROGRAM_MESSAGE", lang);
            this.lbSelectCAD.Text               = Language.Instance.GetLanguage("MF_SELECT_CAD", lang);

            this.lbUpdate.Text                  = Language.Instance.GetLanguage("MF_UPDATE", lang);
            this.lbTask.Text                    = Language.Instance.GetLanguage("MF_TASK_LIST", lang);
            this.lbLog.Text                     = Language.Instance.GetLanguage("MF_LOGGER", lang);

            this.lbNX.Text                      = Language.Instance.GetLanguage("MF_CHK_NX_NAME", lang);
            this.lbSolidWorks.Text              = Language.Instance.GetLanguage("MF_CHK_SOLIDWORKS_NAME", lang);
            this.lbCatia.Text                   = Language.Instance.GetLanguage("MF_CHK_CATIA_NAME", lang);
            this.lbProE.Text                    = Language.Instance.GetLanguage("MF_CHK_PROE_NAME", lang);
            this.lbAutoCAD.Text                 = Language.Instance.GetLanguage("MF_CHK_AUTOCAD_NAME", lang);

            this.lbExport.Text                  = Language.Instance.GetLanguage("MF_EXPORT", lang);
            this.lbExport1.Text                 = Language.Instance.GetLanguage("MF_EXPORT", lang);
            this.lbHelp.Text                    = Language.Instance.GetLanguage("MF_HELP", lang);

            lbNoUpdate.Text                     = Language.Instance.GetLanguage("MSG_NOUPDATE", Program.CurrentLanguage);
            // A null Tag means the default missing-version text. ShowUpdateVersionPage stores its
            // own message key in the Tag, so a later language switch relabels that message
            // instead.
            if (lbNoFoundVer.Tag == null)
            {
                lbNoFoundVer.Text               = Language.Instance.GetLanguage("MF_NO_FOUND_VER", lang);
            }
            else
            {
                lbNoFoundVer.Text               = Language.Instance.GetLanguage((string)lbNoFoundVer.Tag, lang);
            }
            lnkFirst.Text                       = Language.Instance.GetLanguage("MF_INSTALL_3.0", lang);
            // One link spans the whole text, and its LinkData is the address that
            // lnkFirst_LinkClicked opens with ShellExecute.
            LinkLabel.Link link                 = new LinkLabel.Link(0, lnkFirst.Text.Length);
            link.LinkData                       = Language.Instance.GetLanguage("MF_LINK_ADDRESS", lang);
            lnkFirst.Links.Clear();
            lnkFirst.Links.Add(link);
            // Mono draws a LinkLabel's text only inside the links it measures, which misses text
            // centred in a wider box, so the link is sized to its text and centred in the box.
            lnkFirst.AutoSize                   = true;
            // Example: lbNoFoundVer at left 2 with width 400 and an 80 pixel link give left 2 +
            // (400 - 80) / 2 = 162.
            lnkFirst.Left                       = lbNoFoundVer.Left + (lbNoFoundVer.Width - lnkFirst.Width) / 2;

            dgvTask.Columns[TASK_SERIAL_COL].HeaderText = Language.Instance.GetLanguage("MF_LIST_SERIAL", lang);
            dgvTask.Columns[TASK_NAME_COL].HeaderText = Language.Instance.GetLanguage("MF_LIST_NAME", lang);
            dgvTask.Columns[TASK_VERSION_COL].HeaderText = Language.Instance.GetLanguage("MF_LIST_VERSION", lang);
            dgvTask.Columns[TASK_STATUS_COL].HeaderText = Language.Instance.GetLanguage("MF_LIST_STATUS", lang);
            // Mono does not repaint the headers when HeaderText changes.
            dgvTask.Invalidate();
        }

        /// <summary>
        /// Sets the language boxes from Program.CurrentLanguage. Any code other than zh-CN or ja-JP
        /// is rewritten to en-US and checks the English box.
        /// </summary>
        private void InitLanguageCheck()
        {
            if (Program.CurrentLanguage.Equals("zh-CN"))
            {
                lbChn.Checked = true;
                lbJp.Checked = false;
                lbEn.Checked = false;
                return;
            }

            if (Program.CurrentLanguage.Equals("ja-JP"))
            {
                lbChn.Checked = false;
                lbJp.Checked = true;
                lbEn.Checked = false;
                return;
            }

            Program.CurrentLanguage = "en-US";
            lbChn.Checked = false;
            lbJp.Checked = false;
            lbEn.Checked = true;
        }

        /// <summary>
        /// Runs the start-up checks in order and stops at the first page that replaces the main
        /// view. The order is: window raise, language, collapse, OS version, main program, CAD
        /// detection and layout, add-on report, then task loading.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            SetWindowPos(this.Handle, HWND_TOPMOST, 0, 0, 0, 0, TOPMOST_FLAGS);
            SetWindowPos(this.Handle, HWND_NOTOPMOST, 1, 0, 0, 0, TOPMOST_FLAGS);

            // A language the table lacks falls back to en-US before InitLanguageCheck and
            // SetLanguage read it.
            string lang = Program.CurrentLanguage;
            if (Language.Instance.HasLang(lang))
            {
                Program.CurrentLanguage = lang;
            }
            else
            {
                Program.CurrentLanguage = "en-US";
            }

            InitLanguageCheck();
            SetLanguage(Program.CurrentLanguage);

            // Starts collapsed, so only the left column shows until btExpand is clicked or a
            // failed run expands it.
            DoCollapse();

            if(CheckWindowVersion() == false)
            {
                ShowUpdateVersionPage();
                return;
            }

            // check GML program is installed.
            WriteLog("Check GML/GPL software...");
            // True if either configured main program reports installed. Without either, the page
            // that offers the link is shown and nothing else loads.
            bool bProgramInstall = false;
            if (Config.Instance.GMLInstalled)
            {
                // GetProgramEnv returns a result wrapper; only its Value is read here, not its
                // State.
                UpdateEnv.ProgEnv progenv = UpdateEnv.Instance.GetProgramEnv(MAIN_PROGRAM_GML_KEY).Value;
                if (progenv.IsInstall)
                {
                    bProgramInstall = true;
                    WriteLog(string.Format("\tGML program is installed.And Version is: {0}", progenv.Version));
                }
                else
                {
                    WriteLog("\tGML program is not installed.");
                }
            }

            if (Config.Instance.GPLInstalled)
            {
                UpdateEnv.ProgEnv progenv = UpdateEnv.Instance.GetProgramEnv(MAIN_PROGRAM_GPL_KEY).Value;
                if (progenv.IsInstall)
                {
                    bProgramInstall = true;
                    WriteLog(string.Format("\tGPL program is installed.And Version is: {0}", progenv.Version));
                }
                else
                {
                    WriteLog("\tGPL program is not installed.");
                }
            }

            if (!bProgramInstall)
            {
                ShowUpdate3Page();
                return;
            }

            // check CAD software is installed
            WriteLog("Check CAD software...");
            foreach (Config.CADVersionHKEY cadhkey in Config.Instance.CADVersion)
            {
                Result<bool> is_installed = UpdateEnv.Instance.IsCADInstalled(cadhkey.Name);
                Result<bool> is_addon_installed = UpdateEnv.Instance.IsCADAddonInstall(cadhkey.Name);
                MEXLable checkbox = FindCADCheckBox(cadhkey.Name);
                if (checkbox != null)
                {
                    // Installed without the add-on leaves the box enabled for selection. Installed
                    // with the add-on, not installed, or a failed query disables it. LayoutCAD
                    // then runs and sets Enabled again for every installed CAD, so only boxes it
                    // hides keep the state set here.
                    if (is_installed.State == ResultState.OK && is_addon_installed.State == ResultState.OK)
                    {
                        if (is_installed.Value == true && is_addon_installed.Value == false)
                        {
                            checkbox.Enabled = true;
                            WriteLog(string.Format("\t{0} is installed. And not found addon installed.", cadhkey.Name));
                        }
                        else if (is_installed.Value == true)
                        {
                            checkbox.Enabled = false;
                            WriteLog(string.Format("\t{0} is installed. And found addon installed.", cadhkey.Name));
                        }
                        else
                        {
                            WriteLog(string.Format("\t{0} is not installed.", cadhkey.Name));
                            checkbox.Enabled = false;
                        }
                    }
                    else
                    {
                        WriteLog(string.Format("\t{0} is not installed.", cadhkey.Name));
                        checkbox.Enabled = false;
                    }
                }
            }

            // LayoutCAD must follow the detection loop and come before the task checks below,
            // which read the TabIndex and Visible values it sets.
            LayoutCAD();            //布局CAD产品程序复选框

            WriteLog("Check CAD Addon ...");
            foreach (Config.CADVersionHKEY cadhkey in Config.Instance.CADVersion)
            {
                Result<List<UpdateEnv.ProgEnv>> result = UpdateEnv.Instance.GetCADAddonEnv(cadhkey.Name);
                if (result.State == ResultState.OK)
                {
                    foreach (UpdateEnv.ProgEnv env in result.Value)
                    {
                        WriteLog(string.Format("\t{0} is installed. And versin is: {1}", cadhkey.Name, env.Version));
                    }
                }
                else
                {
                    WriteLog(string.Format("\t{0} is not installed.", cadhkey.Name));
                }
            }

            // Tasks must be loaded before FillInstallTasks, which builds one grid row per
            // default-type task.
            LoadUpdateTaskList();
            FillInstallTasks();
            if (UpdateTaskManage.Instance.Tasks.Count == 0)
            {
                // Here | binds tighter than &&, so this is true when each of the five boxes either
                // has TabIndex 99 (add-on already installed, per LayoutCAD) or is hidden. In that
                // case nothing can be updated and the "no update" message replaces the selection
                // controls.
                if (lbAutoCAD.TabIndex == 99 | lbAutoCAD.Visible == false && lbCatia.TabIndex == 99 | lbCatia.Visible == false
                    && lbNX.TabIndex == 99 | lbNX.Visible == false && lbSolidWorks.TabIndex == 99 | lbSolidWorks.Visible == false
                    && lbProE.TabIndex == 99 | lbProE.Visible == false)
                {
                    lbPercent.Visible = false;
                    progress.Visible = false;
                    lbAutoCAD.Visible = false;
                    lbCatia.Visible = false;
                    lbNX.Visible = false;
                    lbSolidWorks.Visible = false;
                    lbProE.Visible = false;
                    lbUpdate.Visible = false;
                    lbLine.Visible = false;
                    lbSelectCAD.Visible = false;
                    lbUpdate.Visible = false;
                    lbNoUpdate.Visible = true;
                    lbNoUpdate.Text = Language.Instance.GetLanguage("MSG_NOUPDATE", Program.CurrentLanguage);
                }
                // With no tasks, the update button stays disabled even when some CAD boxes remain
                // selectable.
                lbUpdate.Enabled = false;
            }
        }

        /// <summary>
        /// Handles closing while the update thread is alive and no NG result has set StopFlag. If
        /// checknx is 0, the user is asked to confirm, and No cancels the close. Otherwise the
        /// close proceeds: checknx becomes 1, which also ends the poll loop, and the worker thread
        /// is aborted.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (Program.RunningThread != null && Program.RunningThread.IsAlive)
            {
                if (!Program.StopFlag)
                {
                    // Because && short-circuits, the dialog is shown only while checknx is 0; once
                    // the installer process was seen or the close was confirmed, the close goes
                    // ahead without asking.
                    if (checknx == 0 && MessageBox.Show(Language.Instance.GetLanguage("MSG_FORM_CLOSE", Program.CurrentLanguage), "AutoUpdate", MessageBoxButtons.YesNo) == DialogResult.No)
                    {
                        e.Cancel = true;
                        return;
                    }
                    else
                    {
                        checknx = 1;
                        Program.RunningThread.Abort();
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds UpdateTaskManage's task list from scratch: first the installed main programs,
        /// then every installed CAD add-on. Finally it refreshes the completed/total label.
        /// </summary>
        private void LoadUpdateTaskList()
        {
            #region 加载主程序任务
            try
            {
                // Clearing first keeps repeated calls from adding the same tasks twice.
                UpdateTaskManage.Instance.Clear();
                if (Config.Instance.GMLInstalled)
                {
                    Config.ProgConfig config = Config.Instance.Programs[MAIN_PROGRAM_GML_KEY];
                    UpdateEnv.ProgEnv progevn = UpdateEnv.Instance.GetProgramEnv(config.Key).Value;

                    // A main program is queued only when installed and its config has no CAD
                    // value, with its installed version passed to LoadTask.
                    if (progevn.IsInstall && string.IsNullOrEmpty(config.CAD))
                    {
                        UpdateTaskManage.Instance.LoadTask(config, progevn.Version);
                    }
                }

                if (Config.Instance.GPLInstalled)
                {
                    Config.ProgConfig config = Config.Instance.Programs[MAIN_PROGRAM_GPL_KEY];
                    UpdateEnv.ProgEnv progevn = UpdateEnv.Instance.GetProgramEnv(config.Key).Value;

                    if (progevn.IsInstall && string.IsNullOrEmpty(config.CAD))
                    {
                        UpdateTaskManage.Instance.LoadTask(config, progevn.Version);
                    }
                }
                Logger.Instance.Write(LOGGER_STATE.State_Debug, "Main program task loaded");
            }
            catch(Exception ex)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Error, string.Format("Main program task loading failed.{0}", ex.Message));
            }

            #endregion

            #region 加载CAD扩展部分
            // A separate try block means a failure loading the main programs does not stop the
            // add-on tasks from loading.
            try
            {
                foreach(var cadversion in Config.Instance.CADVersion)
                {
                    string cadname = cadversion.Name;
                    // CAD Addon是否已安装
                    if(UpdateEnv.Instance.IsCADAddonInstall(cadname).Value == true)
                    {
                        // Each add-on environment found for the CAD becomes one task, loaded with
                        // that add-on's program config and installed version.
                        List<UpdateEnv.ProgEnv> list = UpdateEnv.Instance.GetCADAddonEnv(cadname).Value;
                        foreach(UpdateEnv.ProgEnv prog in list)
                        {
                            UpdateTaskManage.Instance.LoadTask(prog.Program, prog.Version);
                        }
                    }
                }
                Logger.Instance.Write(LOGGER_STATE.State_Debug, "CAD addon program task loaded");
            }
            catch(Exception ex)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Error, string.Format("CAD addon program task loading failed.{0}", ex.Message));
            }

            #endregion

            // The label uses the manager's shown-task counts, while the progress bar later uses
            // the number of top-level entries in Tasks, so the two can differ.
            lbPercent.Text = string.Format("{0} / {1}", UpdateTaskManage.Instance.GetCompletedShowTasks(), UpdateTaskManage.Instance.GetShowTasks());
            Logger.Instance.Write(LOGGER_STATE.State_Information, "Load tasks completed.");
        }

        /// <summary>
        /// Creates a status icon that starts hidden. FillInstallTasks adds it to the grid's own
        /// Controls so it floats over the status cell, and ShowProcessImage makes it visible once
        /// placed.
        /// </summary>
        private PictureBox CreateStatusPicture()
        {
            PictureBox pictureBox = new PictureBox();
            pictureBox.Image = Resource.start;
            pictureBox.Width = STATUS_IMAGE_WIDTH;
            pictureBox.Height = STATUS_IMAGE_HEIGHT;

            pictureBox.Visible = false;
            return pictureBox;
        }

        /// <summary>
        /// Rebuilds the grid from UpdateTaskManage.Instance.Tasks. It first removes and disposes
        /// the icon of every existing row, then adds a row with a fresh icon for each task whose
        /// TaskType is the enum default.
        /// </summary>
        private void FillInstallTasks()
        {
            //remove status image box
            try
            {
                foreach (DataGridViewRow row in dgvTask.Rows)
                {
                    PictureBox pb = row.Cells[TASK_STATUS_COL].Tag as PictureBox;
                    dgvTask.Controls.Remove(pb);
                    pb.Dispose();
                }
                dgvTask.Rows.Clear();
            }
            catch (Exception ex)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Debug, string.Format("FillInstallTasks-1::{0}", ex.Message));
            }

            // The name column takes the remaining width. With the designer's widths, 536 - 40 -
            // 100 - 100 - 3 = 293 pixels, since the version and status columns keep the default
            // width of 100.
            dgvTask.Columns[TASK_NAME_COL].Width = dgvTask.Width - dgvTask.Columns[TASK_SERIAL_COL].Width - dgvTask.Columns[TASK_VERSION_COL].Width - dgvTask.Columns[TASK_STATUS_COL].Width - GRIDVIEW_MARGIN;

            try
            {
                foreach (IFTask ift in UpdateTaskManage.Instance.Tasks)
                {
                    if (ift.GetType().Equals(typeof(UpdateTask)))
                    {
                        UpdateTask task = ift as UpdateTask;
                        // Only tasks of the default TaskType get a row; other task types run
                        // without appearing in the grid.
                        if (task.TaskType == default(Config.TaskConfig.TaskType))
                        {
                            int index = dgvTask.Rows.Add();
                            dgvTask.Rows[index].Selected = false;
                            // The serial number is the row index plus one, padded with two spaces,
                            // so the first row shows "  1".
                            dgvTask.Rows[index].Cells[TASK_SERIAL_COL].Value = string.Format("  {0}", index + 1);
                            dgvTask.Rows[index].Cells[TASK_NAME_COL].Value = task.Name;
                            dgvTask.Rows[index].Cells[TASK_VERSION_COL].Value = task.Version;
                            PictureBox pb = CreateStatusPicture();

                            dgvTask.Controls.Add(pb);
                            // The cell Tag keeps the icon so ShowProcessImage, OnRefreshStatus and
                            // the next rebuild can find it.
                            dgvTask.Rows[index].Cells[TASK_STATUS_COL].Tag = pb;

                            dgvTask.Rows[index].Tag = task;
                            // task.Row is the object the task passes back as item to
                            // OnRefreshStatus, which casts it to a DataGridViewRow.
                            task.Row = dgvTask.Rows[index];

                            ShowProcessImage(dgvTask.Rows[index]);
                        }
                    }
                    else if (ift.GetType().Equals(typeof(ParallelTask)))
                    {
                        ParallelTask ptask = ift as ParallelTask;
                        for(int i = 0; i < ptask.Count; i++)
                        {
                            if(ptask[i].TaskType == default(Config.TaskConfig.TaskType))
                            {
                                int index = dgvTask.Rows.Add();
                                dgvTask.Rows[index].Selected = false;
                                dgvTask.Rows[index].Cells[TASK_SERIAL_COL].Value = string.Format("  {0}", index + 1);
                                dgvTask.Rows[index].Cells[TASK_NAME_COL].Value = ptask[i].Name;
                                dgvTask.Rows[index].Cells[TASK_VERSION_COL].Value = ptask[i].Version;
                                PictureBox pb = CreateStatusPicture();

                                dgvTask.Controls.Add(pb);
                                dgvTask.Rows[index].Cells[TASK_STATUS_COL].Tag = pb;

                                // Each row of a parallel group gets the whole ParallelTask as its
                                // Tag, so the icon ShowProcessImage chooses follows the group's
                                // IsCompleted, not the single sub-task's.
                                dgvTask.Rows[index].Tag = ptask;
                                ptask[i].Row = dgvTask.Rows[index];

                                ShowProcessImage(dgvTask.Rows[index]);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Debug, string.Format("FillInstallTasks-2::{0}", ex.Message));
            }

            // Centres the headers of every column up to the status column; the hidden margin
            // column is skipped.
            for (int i = 0; i <= TASK_STATUS_COL; i++)
            {
                dgvTask.Columns[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
        }

        /// <summary>
        /// Rebuilds both the task list and the grid; FillInstallTasks reads the list, so the load
        /// must come first.
        /// </summary>
        private void OnCADCheckedChange(object sender, EventArgs e)
        {
            LoadUpdateTaskList();

            FillInstallTasks();
        }

        /// <summary>
        /// Sets a row's icon from its task's completion state and places the icon over the status
        /// cell. It is called for every row after building the grid and on each scroll.
        /// </summary>
        private void ShowProcessImage(DataGridViewRow row)
        {
            IFTask task = row.Tag as IFTask;
            PictureBox picture = row.Cells[TASK_STATUS_COL].Tag as PictureBox;

            if(task != null)
            {
                if(task.IsCompleted)
                {
                    picture.Image = Resource.ok;
                }
                else
                {
                    picture.Image = Resource.start;
                }
            }

            picture.BackColor = Color.Transparent;

            int x, y, lastcellx, rowTop;
            // Mono never sets FirstDisplayedCell; the first shown row and column give the same cell.
            DataGridViewCell first = dgvTask.FirstDisplayedCell ?? dgvTask[dgvTask.FirstDisplayedScrollingColumnIndex, dgvTask.FirstDisplayedScrollingRowIndex];

            x = first.ContentBounds.X - dgvTask.FirstDisplayedScrollingColumnHiddenWidth;
            // y is the grid position where row 0 would start. Example: headers 25 high, rows 23
            // high, first shown row 2 and ContentBounds.Y 0 give 25 - 46 = -21.
            y = first.ContentBounds.Y + dgvTask.ColumnHeadersHeight - dgvTask.FirstDisplayedScrollingRowIndex * row.Height;
            lastcellx = x;
            // Adds the widths of the columns from the first shown column up to, but not including,
            // the status column, giving the status cell's left edge.
            for (int i = first.ColumnIndex; i < TASK_STATUS_COL; i++)
            {
                lastcellx = lastcellx + row.Cells[i].Size.Width;
            }
            // Continuing the example, row 5 gets top -21 + 115 = 94, and the icon top becomes 94 +
            // (23 - 16) / 2 = 97.
            rowTop = y + row.Height * row.Index;

            picture.Visible = true;
            picture.Left = lastcellx + (row.Cells[TASK_STATUS_COL].Size.Width - STATUS_IMAGE_WIDTH) / 2;
            picture.Top = rowTop + (row.Cells[TASK_STATUS_COL].Size.Height - STATUS_IMAGE_HEIGHT) / 2;
            // Rows scrolled above the view come out above the header line, for instance row 1 at
            // -21 + 23 + 3 = 5, which is less than 25, so their icons are hidden rather than drawn
            // over the headers.
            if (picture.Top < dgvTask.ColumnHeadersHeight)
            {
                picture.Visible = false;
            }
        }

        /// <summary>
        /// Resets the bar to zero, with the number of top-level entries in Tasks as its maximum,
        /// and shows the completed/total label before the worker starts. Any exception is
        /// swallowed.
        /// </summary>
        private void ShowProgress()
        {
            try
            {//process tasks
                progress.Visible = true;
                progress.Maximum = UpdateTaskManage.Instance.Tasks.Count;
                progress.Minimum = 0;
                progress.Value = 0;
                lbPercent.Visible = true;
                lbPercent.Text = string.Format("{0} / {1}", UpdateTaskManage.Instance.GetCompletedShowTasks(), UpdateTaskManage.Instance.GetShowTasks());
                Application.DoEvents();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Advances the bar by one finished entry. Setting Value beyond Maximum throws, which the
        /// empty catch absorbs, leaving the bar full.
        /// </summary>
        private void StepProgress()
        {
            try
            {
                progress.Value += 1;

                lbPercent.Text = string.Format("{0} / {1}", UpdateTaskManage.Instance.GetCompletedShowTasks(), UpdateTaskManage.Instance.GetShowTasks());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Re-enables the update button, after an NG result or once the bar reaches its maximum.
        /// </summary>
        private void HideProgress()
        {
            try
            {

                lbUpdate.Enabled = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Callback given to UpdateTaskManage.Start. item is the row the task was bound to in
        /// FillInstallTasks, or null. status Running, OK or NG sets the icon. Each non-Running
        /// status steps the bar, and NG stops the run.
        /// </summary>
        private void OnRefreshStatus(object item, TaskStatus status, string message)
        {
            // The task threads report here; the controls are updated on the UI thread, unless the
            // window has closed meanwhile (Mono's DoEvents would take the closing's quit message).
            // The wait also ends once the window is gone: Mono never runs a call queued after its loop ended.
            if (InvokeRequired)
            {
                IAsyncResult call = BeginInvoke(new fnRefreshStatus(OnRefreshStatus), item, status, message);
                // Polls in 100 ms slices until the UI thread has run the queued call or the form
                // is disposed, so the reporting task waits for the screen to catch up.
                while (!call.AsyncWaitHandle.WaitOne(100) && !IsDisposed) { }
                return;
            }
            if (IsDisposed) { return; }
            WriteLog(message);
            lbPercent.Text = string.Format("{0} / {1}", UpdateTaskManage.Instance.GetCompletedShowTasks(), UpdateTaskManage.Instance.GetShowTasks());
            if (item != null)
            {
                DataGridViewRow row = item as DataGridViewRow;
                PictureBox pictureBox = row.Cells[TASK_STATUS_COL].Tag as PictureBox;
                switch (status)
                {
                    case TaskStatus.Running:
                        pictureBox.Image = Resource.running;
                        break;
                    case TaskStatus.OK:
                        pictureBox.Image = Resource.ok;
                        break;
                    case TaskStatus.NG:
                        pictureBox.Image = Resource.ng;
                        break;
                }
                dgvTask.Invalidate();
            }

            // NG sets Program.StopFlag, which also lets OnFormClosing close without asking. The
            // return skips the progress step.
            if (status == TaskStatus.NG)
            {
                Program.StopFlag = true;
                HideProgress();
                return;
            }

            if (status != TaskStatus.Running)
            {
                StepProgress();
                // The button is re-enabled once the bar has counted every top-level entry.
                if (progress.Value == UpdateTaskManage.Instance.Tasks.Count)
                {
                    HideProgress();
                }
            }

            Application.DoEvents();
        }

        /// <summary>
        /// Starts an update. It adds tasks for newly checked add-ons, rebuilds the grid and resets
        /// progress, then starts the worker thread and the installer poll thread. InstallNewAddon
        /// must run first so its tasks get rows and count toward the bar maximum.
        /// </summary>
        private void lbUpdate_Click(object sender, EventArgs e)
        {
            InstallNewAddon();

            FillInstallTasks();
            foreach (DataGridViewRow row in dgvTask.Rows)
            {
                ShowProcessImage(row);
            }
            //progress bar
            ShowProgress();

            Program.RunningThread = new Thread(new ParameterizedThreadStart(RunningThreading));
            Program.RunningThread.Start();

            Program.CheckNXThread = new Thread(new ThreadStart(checkNXprocess));
            // The poll must not keep the program alive after the window closes.
            Program.CheckNXThread.IsBackground = true;
            Program.CheckNXThread.Start();
        }

        /// <summary>
        /// Checks every five seconds for processes with the given installer name. Finding one sets
        /// checknx to 1, which ends this loop and stops OnFormClosing from asking for confirmation.
        /// </summary>
        private void checkNXprocess()
        {
            string nx_installerprocess = "V380NXsetup";
            while (checknx == 0)
            {
                // Under Mono the name of a process from GetProcesses is read on demand and throws
                // once that process has exited; GetProcessesByName reads the names as it lists.
                Process[] processes = Process.GetProcessesByName(nx_installerprocess);
                foreach (Process process in processes)
                {
                    if (process.ProcessName == nx_installerprocess)
                    {
                        checknx = 1;
                        break;
                    }
                }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Runs on the worker thread. It locks the CAD boxes and the button, runs every task
        /// through UpdateTaskManage.Start, and restores the boxes from m_CheckBoxStatus. It then
        /// reports the outcome only if the grid has rows.
        /// </summary>
        private void RunningThreading(object param)
        {
            DisableCheckBox();

            lbUpdate.Enabled = false;

            UpdateTaskManage.Instance.Start(this.OnRefreshStatus);

            lbUpdate.Enabled = true;

            // Needs the dictionary filled by SaveCheckBoxStatus, which InstallNewAddon calls
            // before this thread starts. Boxes whose add-on was queued were marked false there and
            // stay disabled.
            ReleaseCheckBoxStatus();

            bool completed = true;
            // The run counts as complete only if every top-level entry in Tasks reports
            // IsCompleted.
            foreach (IFTask iftask in UpdateTaskManage.Instance.Tasks)
            {
                if (iftask.IsCompleted == false)
                {
                    completed = false;
                    break;
                }
            }

            if (dgvTask.Rows.Count > 0)
            {
                if (completed)
                {
                    lbUpdate.Enabled = false;
                    MessageBox.Show(Language.Instance.GetLanguage("MSG_OK_COMPLETED", Program.CurrentLanguage));
                    checknx = 1;
                    // On full success the message is shown and the whole process exits with code
                    // 0; checknx is set first so no close confirmation can appear.
                    Environment.Exit(0);
                    return;
                }
                else
                {
                    if (System.Windows.Forms.MessageBox.Show(Language.Instance.GetLanguage("MSG_NG_COMPLETED", Program.CurrentLanguage), this.Text, MessageBoxButtons.OK) == DialogResult.OK)
                    {
                        // Dismissing the failure message with OK writes the log to a file and
                        // opens it, through the same handler as the export button.
                        lbExport_Click(null, null);
                    }
                }
                // A null Tag means collapsed; the form is expanded so the task grid and log are in
                // view after a failure.
                if (btExpand.Tag == null)
                {
                    btExpand_Click(btExpand, null);
                }
            }
        }

        //输出错误日志
        private string WriteErrorLog()
        {
            // Writes the failure header and the whole on-screen log to a new UTF-8 text file under
            // the roaming profile, marks it read-only and returns its path.
            string filepath = "";
            string strlocalappdata = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            // Strips a trailing "\Local" from the local application data path, so
            // ...\AppData\Local becomes ...\AppData, and a fixed folder under Roaming is used
            // instead. If the path does not end that way, it is kept unchanged.
            strlocalappdata = System.Text.RegularExpressions.Regex.Replace(strlocalappdata, @"\\Local$", "");
            strlocalappdata = string.Format("{0}\\Roaming\\Bravitro", strlocalappdata);
            if(!Directory.Exists(strlocalappdata))
            {
                Directory.CreateDirectory(strlocalappdata);
            }

            // The file name is the timestamp to the second, so two exports in the same second
            // target the same file. The earlier one is read-only, so it is made writable first.
            filepath = string.Format("{0}\\{1:yyyyMMddHHmmss}.txt", strlocalappdata, DateTime.Now);
            if (File.Exists(filepath))
            {
                File.SetAttributes(filepath, FileAttributes.Normal);
                File.Delete(filepath);
            }

            // FileMode.CreateNew fails if the file exists, which is why any earlier file of the
            // same name is deleted just above.
            FileStream fs = new FileStream(filepath, FileMode.CreateNew);

            string header = Language.Instance.GetLanguage("MSG_NG_COMPLETED", Program.CurrentLanguage) + "\r\n";
            byte[] bytes = System.Text.UTF8Encoding.UTF8.GetBytes(header);
            fs.Write(bytes, 0, bytes.Length);

            bytes = System.Text.UTF8Encoding.UTF8.GetBytes(txtLog.Text);
            fs.Write(bytes, 0, bytes.Length);

            fs.Close();

            FileInfo fi = new FileInfo(filepath);
            // The finished file is made read-only, which is why a later export in the same second
            // must clear the attribute before deleting.
            fi.IsReadOnly = true;

            return filepath;
        }

        /// <summary>
        /// Scrolling shifts every row, so all icons are placed again; rows that scrolled above the
        /// headers are hidden by ShowProcessImage.
        /// </summary>
        private void dgvTask_Scroll(object sender, ScrollEventArgs e)
        {
            foreach (DataGridViewRow row in dgvTask.Rows)
            {
                ShowProcessImage(row);
            }
        }

        /// <summary>
        /// Opens the LinkData that SetLanguage attached to the link, through the shell's default
        /// handler.
        /// </summary>
        private void lnkFirst_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string link = e.Link.LinkData.ToString();
            ShellExecute(this.Handle, "open", link, null, null, (int)ShowWindowCommands.SW_SHOW);
        }

        /// <summary>
        /// Toggles the form width. btExpand's Tag is null while collapsed and "EXPANDED" while
        /// expanded, and RunningThreading reads it the same way.
        /// </summary>
        private void btExpand_Click(object sender, EventArgs e)
        {
            if (btExpand.Tag == null)
            {
                btExpand.Text =  "<";
                btExpand.Tag = "EXPANDED";

                DoExpand();
            }
            else
            {
                btExpand.Text = ">";
                btExpand.Tag = null;

                DoCollapse();
            }
        }

        private void DoExpand()
        {
            this.Width = FORM_MAX_WIDTH;
        }

        private void DoCollapse()
        {
            this.Width = btExpand.Right + CONTROL_MARGIN;
        }

        private void btQuit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Queues install tasks for every CAD box that is both checked and enabled, disabling each
        /// such box. A CAD with several add-on versions asks for one in VersionSelFrom; one with
        /// exactly one version is queued directly; one with none is skipped. The return value
        /// counts only tasks from single-version add-ons.
        /// </summary>
        private int InstallNewAddon()
        {
            int nNewAddonTask = 0;
            // Saves the enabled states before any box is disabled below, so ReleaseCheckBoxStatus
            // can restore them after the run.
            SaveCheckBoxStatus();
            List<string> listMultiVerAddon = new List<string>();
            List<Config.CADAddon.CADAddonItem> listSingleVerAddon = new List<Config.CADAddon.CADAddonItem>();
            // find if some addon is multi version
            string []cads = new string[5] { "SolidWorks", "Catia", "ProE-CREO", "AutoCAD", "NX" };
            {
                foreach (string cad in cads)
                {
                    MEXLable cb = FindCADCheckBox(cad);
                    if (cb != null && cb.Checked == true && cb.Enabled == true)
                    {
                        //disable the checkbox.
                        cb.Enabled = false;

                        // Indexing the dictionary requires every name in cads to be a key of
                        // CADAddonList.
                        Config.CADAddon cd = Config.Instance.CADAddonList[cad];
                        if (cd.Items.Count > 1)
                        {
                            listMultiVerAddon.Add(cd.CAD);
                        }
                        else if (cd.Items.Count == 1)
                        {
                            foreach (string item in cd.Items.Keys)
                            {
                                listSingleVerAddon.Add(cd.Items[item]);
                            }
                        }
                    }
                }
            }
            {
                if(listMultiVerAddon.Count > 0)
                {
                    // select one version
                    VersionSelFrom vs = new VersionSelFrom();
                    if (vs.ShowSelectVersionDialog(listMultiVerAddon) == DialogResult.OK)
                    {
                        foreach(Config.CADAddon.CADAddonItem item in vs.SelectedItems)
                        {
                            MEXLable cb = FindCADCheckBox(item.CAD);
                            List<UpdateTask> list = item.NewAddonTask.GetNewAddonTask(item);
                            if(list.Count > 0)
                            {
                                foreach(UpdateTask task in list)
                                {
                                    task.AddonCategory = item.CAD;
                                    UpdateTaskManage.Instance.Tasks.Add(task);
                                    // Builds the ExecuteInfo key from the add-on category and the
                                    // task's core type, for example "X_Y". Its "follow" value F
                                    // gives the program key "F_X"; if Programs has that key, a
                                    // follow-up task is loaded at the stated "follow-version".
                                    string addoncoretype = string.Format("{0}_{1}", item.Category, task.AddonCoreType);
                                    string followkey = string.Format("{0}_{1}", item.ExecuteInfo[addoncoretype]["follow"], item.Category);
                                    if(Config.Instance.Programs.ContainsKey(followkey))
                                    {
                                        Config.ProgConfig prog_cfg = Config.Instance.Programs[followkey];
                                        UpdateTaskManage.Instance.LoadTask(prog_cfg, item.ExecuteInfo[addoncoretype]["follow-version"]);
                                    }
                                    // Marking the CAD false keeps its box disabled when
                                    // ReleaseCheckBoxStatus runs after the update.
                                    if(m_CheckBoxStatus.ContainsKey(item.CAD))
                                    {
                                        m_CheckBoxStatus[item.CAD] = false;
                                    }
                                }
                            }
                        }
                    }
                }

                // Single-version add-ons are queued without a dialog, using the same follow-up
                // rule. Unlike the multi-version path, AddonCategory is not set on their tasks.
                foreach (Config.CADAddon.CADAddonItem item in listSingleVerAddon)
                {
                    List<UpdateTask> list = item.NewAddonTask.GetNewAddonTask(item);
                    foreach(UpdateTask task in list)
                    {
                        UpdateTaskManage.Instance.Tasks.Add(task);
                        nNewAddonTask++;
                        string addoncoretype = string.Format("{0}_{1}", item.Category, task.AddonCoreType);
                        string followkey = string.Format("{0}_{1}", item.ExecuteInfo[addoncoretype]["follow"], item.Category);
                        if (Config.Instance.Programs.ContainsKey(followkey))
                        {
                            Config.ProgConfig prog_cfg = Config.Instance.Programs[followkey];
                            UpdateTaskManage.Instance.LoadTask(prog_cfg, item.ExecuteInfo[addoncoretype]["follow-version"]);
                        }
                    }
                    if (m_CheckBoxStatus.ContainsKey(item.CAD))
                    {
                        m_CheckBoxStatus[item.CAD] = false;
                    }        
                }

                return nNewAddonTask;
            }
        }

        /// <summary>
        /// Records each CAD box's current Enabled state under its CAD name. The two arrays are
        /// matched by index, so their orders must agree.
        /// </summary>
        private void SaveCheckBoxStatus()
        {
            {
                MEXLable[] lbCheckBoxs = new MEXLable[] { lbNX, lbSolidWorks, lbCatia, lbProE, lbAutoCAD };
                string[] cads = new string[] { "NX", "SolidWorks", "Catia", "ProE-CREO", "AutoCAD" };
                m_CheckBoxStatus.Clear();
                for (int i = 0; i < cads.Length; i++)
                {
                    m_CheckBoxStatus.Add(cads[i], lbCheckBoxs[i].Enabled);
                }
            }
        }

        /// <summary>
        /// Disables all five CAD boxes for the duration of a run.
        /// </summary>
        private void DisableCheckBox()
        {
            {
                MEXLable[] lbCheckBoxs = new MEXLable[] { lbNX, lbSolidWorks, lbCatia, lbProE, lbAutoCAD };
                foreach(MEXLable lc in lbCheckBoxs)
                {
                    lc.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Restores each box's Enabled state from m_CheckBoxStatus. The arrays are matched by
        /// index, and a missing key throws, so SaveCheckBoxStatus must have run first.
        /// </summary>
        private void ReleaseCheckBoxStatus()
        {
            {
                string[] cads = new string[] { "NX", "SolidWorks", "Catia", "ProE-CREO", "AutoCAD" };
                MEXLable[] lbCheckBoxs = new MEXLable[] { lbNX, lbSolidWorks, lbCatia, lbProE, lbAutoCAD };
                for(int i = 0; i < cads.Length; i++)
                {
                    MEXLable lc = lbCheckBoxs[i];
                    lc.Enabled = m_CheckBoxStatus[cads[i]];
                }
            }
        }

        /// <summary>
        /// The help text is a '|' separated list of file names under the application's help folder.
        /// Each is tried with ShellExecute until one opens, that is, until it returns more than 32.
        /// If none opens, the log is exported and shown instead.
        /// </summary>
        private void lbHelp_Click(object sender, EventArgs e)
        {
            int openOK = 0;
            string linkaddrs = Language.Instance.GetLanguage("MF_HELP_VALUE", Program.CurrentLanguage);
            string[] addrs = linkaddrs.Split('|');
            for (int i = 0; i < addrs.Length; i++)
            {
                linkaddrs = string.Format("{0}\\help\\{1}", Application.StartupPath, addrs[i]);
                IntPtr hNum = ShellExecute(this.Handle, "open", linkaddrs, null, null, (int)ShowWindowCommands.SW_SHOW);
                if (hNum.ToInt32() > 32)
                {
                    openOK = 1;
                    break;
                }
            }
            if (openOK == 0)
            {
                lbExport_Click(null,null);
            }
        }

        /// <summary>
        /// Shows the page used when no main program is installed: all selection and progress
        /// controls are hidden, and the missing-version text and the apply link are shown.
        /// </summary>
        private void ShowUpdate3Page()
        {
            lbHelp.Visible = false;
            lbSelectCAD.Visible = false;
            lbLine.Visible = false;
            lbNX.Visible = false;
            lbSolidWorks.Visible = false;
            lbCatia.Visible = false;
            lbAutoCAD.Visible = false;
            lbProE.Visible = false;
            lbPercent.Visible = false;
            progress.Visible = false;
            lbUpdate.Visible = false;
            btExpand.Visible = false;
            lbNoFoundVer.Visible = true;
            lnkFirst.Visible = true;
        }

        /// <summary>
        /// Shows the page used when the OS version is too old. It matches ShowUpdate3Page but hides
        /// the link and puts the version-check message in lbNoFoundVer. The message key is stored
        /// in its Tag so SetLanguage can relabel it.
        /// </summary>
        private void ShowUpdateVersionPage()
        {
            lbHelp.Visible = false;
            lbSelectCAD.Visible = false;
            lbLine.Visible = false;
            lbNX.Visible = false;
            lbSolidWorks.Visible = false;
            lbCatia.Visible = false;
            lbAutoCAD.Visible = false;
            lbProE.Visible = false;
            lbPercent.Visible = false;
            progress.Visible = false;
            lbUpdate.Visible = false;
            btExpand.Visible = false;
            lbNoFoundVer.Visible = true;
            lnkFirst.Visible = false;
            lbNoFoundVer.Text = Language.Instance.GetLanguage("MSG_VERSION_CHECK", Program.CurrentLanguage);
            lbNoFoundVer.Tag = "MSG_VERSION_CHECK";            
        }

        //布局CAD产品程序复选框
        private void LayoutCAD()
        {
            // Stacks the visible CAD boxes under the divider line in configuration order, 12
            // pixels apart. With the line at top 145 and 40 pixel boxes, they land at 157, 209,
            // 261 and so on.
            int left = lbLine.Left;
            int top = lbLine.Top;
            int margin_between = 12;
            bool visible = false;

            int current_top = top + margin_between;
            foreach (Config.CADVersionHKEY cadhkey in Config.Instance.CADVersion)
            {
                MEXLable checkbox = FindCADCheckBox(cadhkey.Name);
                Result<bool> is_installed = UpdateEnv.Instance.IsCADInstalled(cadhkey.Name);
                Result<bool> is_addon_installed = UpdateEnv.Instance.IsCADAddonInstall(cadhkey.Name);
                // ProE-CREO is always hidden when GPL is installed, and it takes no slot in the
                // stack.
                if (cadhkey.Name.Equals("ProE-CREO") && Config.Instance.GPLInstalled == true)
                {
                    checkbox.Visible = false;
                    continue;
                }
                if(is_installed.State == ResultState.OK && is_installed.Value == true)
                {
                    checkbox.Visible = true;
                    checkbox.Left = left;
                    checkbox.Top = current_top;
                    visible = true;
                    if (is_addon_installed.State == ResultState.OK && is_addon_installed.Value == true)
                    {
                        // Both branches leave installed CADs enabled. TabIndex 99 and the centred,
                        // recoloured style mark a CAD whose add-on is already installed, and
                        // OnLoad tests for that marker.
                        checkbox.Enabled = true;
                        checkbox.TabIndex = 99;
                        checkbox.TextAlign = ContentAlignment.MiddleCenter;
                        checkbox.BackColor = Color.FromArgb(178, 40, 0, 123);
                        checkbox.ForeColor = Color.FromArgb(255, 240, 240, 240);
                    }
                    else
                    {
                        checkbox.Enabled = true;
                    }
                    current_top += checkbox.Height + margin_between;
                }
                else
                {
                    checkbox.Visible = false;
                }
            }

            // If no CAD is installed, the heading and divider are hidden as well.
            if(visible == false)
            {
                lbSelectCAD.Visible = false;
                lbLine.Visible = false;
            }
        }

        /// <summary>
        /// Opens a fixed web address through the shell's default handler.
        /// </summary>
        private void picLogo_Click(object sender, EventArgs e)
        {
            string link = "www.vendor-site.example";
            ShellExecute(this.Handle, "open", link, null, null, (int)ShowWindowCommands.SW_SHOW);
        }

        private void picLogo_MouseLeave(object sender, EventArgs e)
        {
            this.picLogo.BorderStyle = BorderStyle.None;
        }

        private void picLogo_MouseEnter(object sender, EventArgs e)
        {
            this.picLogo.BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// Writes the log file with WriteErrorLog and opens it in Notepad. UseShellExecute false
        /// starts the executable directly, with the file path as its argument.
        /// </summary>
        private void lbExport_Click(object sender, EventArgs e)
        {
            string fpname = WriteErrorLog();

            Process p = new Process();
            p.StartInfo.FileName = "NOTEPAD.EXE";
            p.StartInfo.Arguments = fpname;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.Start();
        }

        /// <summary>
        /// Compares the running OS version with 6.1.7601: 6.1.7600 fails, while 6.1.7601 and
        /// 6.2.9200 pass.
        /// </summary>
        private bool CheckWindowVersion()
        {
            //window version requirement (win 7 sp1)
            int low_major = 6;
            int low_minor = 1;
            int low_build = 7601;

            System.Version os_version = System.Environment.OSVersion.Version;
            if (os_version >= new System.Version(low_major, low_minor, low_build))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Behaves the same as lbExport_Click for the second export label, which is the one visible
        /// by default.
        /// </summary>
        private void lbExport1_Click(object sender, EventArgs e)
        {
            string fpname = WriteErrorLog();

            Process p = new Process();
            p.StartInfo.FileName = "NOTEPAD.EXE";
            p.StartInfo.Arguments = fpname;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.Start();
        }

        /// <summary>
        /// Hover and leave swap the background and border to give the plain export label
        /// button-like feedback.
        /// </summary>
        private void lbExport1_MouseHover(object sender, EventArgs e)
        {
            this.lbExport1.BackColor = Color.White;
            this.lbExport1.BorderStyle = BorderStyle.FixedSingle;
        }

        private void lbExport1_MouseLeave(object sender, EventArgs e)
        {
            this.lbExport1.BackColor = Color.FromArgb(224, 224, 224);
            this.lbExport1.BorderStyle = BorderStyle.None;
        }
    }
}
