/*
 * Checks the main window that Program.Main builds on the sample machine, reading every control on
 * the UI thread through app.Ui. Each test first prepares the machine with Machine (setting or
 * removing uninstall values, or overriding UNAME_RELEASE), then starts an App and compares a
 * joined string of control texts and states with the expected one. Private handlers are called
 * with Call, and controls are found by name with Control. Tests that change process environment
 * variables restore them in finally, so later tests see the machine unchanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static AutoUpdate.Tests.Harness;

namespace AutoUpdate.Tests
{
    /// <summary>
    /// The main window as Program.Main starts it on the sample machine (stubs/machine).
    /// </summary>
    public class MainFormTests
    {
        const string NXAddon = "{6F1C2A10-0000-4000-8000-00000000A101}";
        const string CatiaAddon = "{6F1C2A10-0000-4000-8000-00000000A103}";
        const string AutoCADAddon = "{6F1C2A10-0000-4000-8000-00000000A105}";

        /// <summary>
        /// Hidden controls give "", so a joined result lists only what is visible. The window gives
        /// TabIndex 99 to a CAD label whose add-on was found, which the expected strings mark with
        /// " (add-on)".
        /// </summary>
        static string Shown(MainForm f, string name)
        {
            Control c = Control(f, name);
            return c.Visible ? name + (c.TabIndex == 99 ? " (add-on)" : "") : "";
        }

        /// <summary>
        /// A folder of exported logs, as the program finds it under the user's application data.
        /// </summary>
        static string ExportFolder()
        {
            // A fresh folder for each call means Directory.GetFiles can only find the file written
            // by this test.
            string data = Path.Combine(Path.GetTempPath(), "data-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            return Path.Combine(data, "Roaming", "Bravitro");
        }

        [Fact]
        public void StartShowsLocalisedWindowAndWhatWasFound()
        {
            new Machine();
            using (App app = new App())
            {
                // Reads all texts in one UI call, so they come from the same moment after
                // start-up.
                string[] texts = app.Ui((f, a) => new[] { f.Text, Control(f, "lbUpdate").Text, Control(f, "txtLog").Text });
                Assert.Equal("AutoUpdate Tool", texts[0]);
                Assert.Equal("Update", texts[1]);
                Assert.Contains("GML program is installed.And Version is: 1.0.0", texts[2]);
                Assert.Contains("GPL program is not installed.", texts[2]);
                Assert.Contains("NX is installed. And found addon installed.", texts[2]);
                Assert.Contains("AutoCAD is installed. And not found addon installed.", texts[2]);
                Assert.Contains("SolidWorks is not installed.", texts[2]);
                Assert.Contains("NX is installed. And versin is: 1.0.1", texts[2]);
            }
        }

        [Fact]
        public void StartPagesFollowWhatTheChecksFind()
        {
            // Joins five fields: the not-found message, lnkFirst's visibility, the up-to-date
            // message, lbUpdate's visibility, and the visible CAD labels. For example,
            // "|False||True|lbNX (add-on)..." means no message, the Update page, and NX with its
            // add-on.
            Func<MainForm, string, string> page = (f, a) => string.Join("|", Control(f, "lbNoFoundVer").Visible ? Control(f, "lbNoFoundVer").Text : "",
                Control(f, "lnkFirst").Visible, Control(f, "lbNoUpdate").Visible ? Control(f, "lbNoUpdate").Text : "",
                Control(f, "lbUpdate").Visible, Shown(f, "lbNX") + Shown(f, "lbCatia") + Shown(f, "lbAutoCAD"));

            // Windows older than 7 SP1; a newer one with minor version 0 passes.
            new Machine();
            Environment.SetEnvironmentVariable("UNAME_RELEASE", "6.1.7600");
            try
            {
                using (App app = new App())
                {
                    // Only the OS message is shown; no CAD label and no Update.
                    Assert.Equal("Windows 7 SP1 or later is required.|False||False|", app.Ui(page));
                }
                Environment.SetEnvironmentVariable("UNAME_RELEASE", "10.0.19045");
                using (App app = new App())
                {
                    Assert.Equal("|False||True|lbNX (add-on)lbCatialbAutoCAD", app.Ui(page));
                }
            }
            finally
            {
                // Cleared even if an assertion fails, so other tests get the real release.
                Environment.SetEnvironmentVariable("UNAME_RELEASE", null);
            }

            // Neither GML nor GPL installed.
            new Machine().Remove(Machine.Uninstall + Machine.GML);
            using (App app = new App())
            {
                Assert.Equal("No installed main program was found|True||False|", app.Ui(page));
            }

            // Nothing to update and the add-on of every shown CAD installed.
            Machine machine = new Machine();
            // GML at 1.0.1 leaves no pending task, which TaskListShowsPendingTasksWithStatusImages
            // shows is created at 1.0.0.
            machine.Set(Machine.Uninstall + Machine.GML, "DisplayVersion", "1.0.1");
            machine.Set(Machine.Uninstall + CatiaAddon, "DisplayVersion", "1.0.0");
            machine.Set(Machine.Uninstall + AutoCADAddon, "DisplayVersion", "1.0.1");
            using (App app = new App())
            {
                Assert.Equal("|False|The program is up to date.|False|", app.Ui(page));
            }

            // One CAD without its add-on keeps the CAD page.
            machine.Remove(Machine.Uninstall + CatiaAddon);
            using (App app = new App())
            {
                Assert.Equal("|False||True|lbNX (add-on)lbCatialbAutoCAD (add-on)", app.Ui(page));
            }
        }

        [Fact]
        public void LanguageLabelsSwitchEveryText()
        {
            // Clicks a language label, then collects the title, seven label texts, the first four
            // grid headers, Program.CurrentLanguage and the checked state of the three language
            // labels.
            Func<MainForm, string, string> switchTo = (f, label) =>
            {
                Click(f, label);
                DataGridView grid = (DataGridView)Control(f, "dgvTask");
                return string.Join("|", new[] { f.Text }
                    .Concat(new[] { "lbUpdateMessage", "lbSelectCAD", "lbUpdate", "lbTask", "lbLog", "lbExport", "lbHelp" }.Select(n => Control(f, n).Text))
                    .Concat(grid.Columns.Cast<DataGridViewColumn>().Take(4).Select(c => c.HeaderText))
                    .Concat(new[] { Program.CurrentLanguage, ((MEXLable)Control(f, "lbChn")).Checked.ToString(), ((MEXLable)Control(f, "lbJp")).Checked.ToString(), ((MEXLable)Control(f, "lbEn")).Checked.ToString() }));
            };

            new Machine();
            using (App app = new App())
            {
                // Switching away from the English start-up language and back checks that every
                // text is reset, and that only the clicked label is checked each time.
                Assert.Equal("自動更新ツール|プログラム更新|連携するCADを選択|更新|更新タスク|ログ|エクスポート|ヘルプ|番号|タスク|バージョン|状態|ja-JP|False|True|False", app.Ui(switchTo, "lbJp"));
                Assert.Equal("自动升级工具|程序升级|选择要对接的CAD系统|点击升级|升级任务|日志|导出|帮助|序号|任务|版本|状态|zh-CN|True|False|False", app.Ui(switchTo, "lbChn"));
                Assert.Equal("AutoUpdate Tool|Program update|Select the CAD systems to connect|Update|Update tasks|Log|Export|Help|No|Task|Version|Status|en-US|False|False|True", app.Ui(switchTo, "lbEn"));
            }
        }

        [Fact]
        public void TaskListShowsPendingTasksWithStatusImages()
        {
            new Machine();
            using (App app = new App())
            {
                // Each status cell holds its PictureBox in Tag; a row reports whether that box is
                // visible and has an image.
                string[] rows = app.Ui((f, a) => ((DataGridView)Control(f, "dgvTask")).Rows.Cast<DataGridViewRow>()
                    .Select(r => string.Join("|", r.Cells[0].Value, r.Cells[1].Value, r.Cells[2].Value, ((PictureBox)r.Cells[3].Tag).Visible, ((PictureBox)r.Cells[3].Tag).Image != null))
                    .Concat(new[] { Control(f, "lbPercent").Text }).ToArray());
                // Numbers are padded to width 3, and lbPercent reads finished / total, so 0 of the
                // 2 GML tasks are done.
                Assert.Equal(new[] { "  1|GML patch 1.0.1|1.0.1|True|True", "  2|GML data 1.0.1|1.0.1|True|True", "0 / 2" }, rows);
            }
        }

        [Fact]
        public void CADBoxesShowInstalledCADsAndCheckingOneEnablesUpdate()
        {
            // With no pending task, Update waits for a CAD to be checked.
            new Machine().Set(Machine.Uninstall + Machine.GML, "DisplayVersion", "1.0.1");
            using (App app = new App())
            {
                // SolidWorks and ProE are not installed, so both are hidden; with nothing pending,
                // Update starts disabled.
                Assert.Equal("lbNX (add-on)|lbCatia|lbAutoCAD||False", app.Ui((f, a) =>
                    Shown(f, "lbNX") + "|" + Shown(f, "lbCatia") + "|" + Shown(f, "lbAutoCAD") + "|" + Shown(f, "lbSolidWorks") + Shown(f, "lbProE") + "|" + Control(f, "lbUpdate").Enabled));

                // A box whose add-on is installed does not check.
                Assert.Equal("False|True|True", app.Ui((f, a) =>
                {
                    // NX already has its add-on, so clicking it leaves it unchecked; the AutoCAD
                    // click checks it and enables Update.
                    Click(f, "lbNX");
                    Click(f, "lbAutoCAD");
                    return string.Join("|", ((MEXLable)Control(f, "lbNX")).Checked, ((MEXLable)Control(f, "lbAutoCAD")).Checked, Control(f, "lbUpdate").Enabled);
                }));
                // The same window keeps its state, so this second click unchecks AutoCAD and
                // Update is disabled again.
                Assert.False(app.Ui((f, a) => { Click(f, "lbAutoCAD"); return Control(f, "lbUpdate").Enabled; }));
            }
        }

        [Fact]
        public void ExpandButtonShowsAndHidesTaskAndLogPanel()
        {
            new Machine();
            using (App app = new App())
            {
                Func<MainForm, string, string> expand = (f, a) =>
                {
                    // A null argument only reads the state, so the first call shows the start-up
                    // layout.
                    if (a != null) { ((Button)Control(f, "btExpand")).PerformClick(); }
                    // Collapsed means the form ends 5 pixels right of btExpand; otherwise the
                    // width is reported, 950 when expanded.
                    return string.Join("|", f.Width == Control(f, "btExpand").Right + 5 ? "collapsed" : f.Width.ToString(), Control(f, "btExpand").Text);
                };
                Assert.Equal("collapsed|>", app.Ui(expand));
                Assert.Equal("950|<", app.Ui(expand, "click"));
                Assert.Equal("collapsed|>", app.Ui(expand, "click"));
            }
        }

        [Fact]
        public void ExportWritesReadOnlyUtf8LogToRoamingFolder()
        {
            string folder = ExportFolder();
            new Machine();
            using (App app = new App())
            {
                // Calls the private click handler directly on the UI thread and returns the log
                // text as it was at export time.
                string log = app.Ui((f, a) => { Call(f, "lbExport1_Click", null, EventArgs.Empty); return Control(f, "txtLog").Text; });
                string file = Directory.GetFiles(folder, "*.txt").Single();
                Assert.True(new FileInfo(file).IsReadOnly);
                // The file is a fixed first line, CRLF, then the log text; the throwing
                // UTF8Encoding makes bytes that are not valid UTF-8 fail the read.
                Assert.Equal("The update did not complete. Please see the error log.\r\n" + log, File.ReadAllText(file, new System.Text.UTF8Encoding(false, true)));
                Assert.Contains("GML program is installed.", log);
            }
        }

        [Fact]
        public void InstallLinkAndLogoOpenTheirAddresses()
        {
            string opener = Opener();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", opener + ":" + path);
            try
            {
                // Without GML the first-install link is shown, so its handler can be called.
                new Machine().Remove(Machine.Uninstall + Machine.GML);
                using (App app = new App())
                {
                    app.Ui((f, a) =>
                    {
                        LinkLabel link = (LinkLabel)Control(f, "lnkFirst");
                        Call(f, "lnkFirst_LinkClicked", link, new LinkLabelLinkClickedEventArgs(link.Links[0]));
                        Call(f, "picLogo_Click", null, EventArgs.Empty);
                        return 0;
                    });
                }
                string opened = Path.Combine(opener, "opened.txt");
                // Waits up to five seconds for both targets to be written.
                for (int i = 0; i < 50 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < 2); i++)
                {
                    Thread.Sleep(100);
                }
                // Sorted, because the two openings can finish in either order.
                Assert.Equal(new[] { "https://www.vendor-site.example/en/download", "www.vendor-site.example" }, File.ReadAllLines(opened).OrderBy(l => l));
            }
            finally
            {
                // Restored in finally so later tests use the normal PATH.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
