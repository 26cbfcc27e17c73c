/*
 * Drives the main window as a user would: Update with one installer missing, a new add-on for a
 * CAD that offers two add-on versions, closing while an update runs, and closing while the NX
 * installer runs. Each scenario builds a fresh Machine, then opens an App in a using block and
 * acts through its Ui, Post, Answer, Window and WaitFor calls. Environment variables and moved
 * installer files are restored in finally blocks so that later tests see the defaults.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static AutoUpdate.Tests.Harness;

namespace AutoUpdate.Tests
{
    /// <summary>
    /// Update, new add-ons and closing, driven in the main window as a user does.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// Takes the window and the argument only to fit the delegate shape that Ui and WaitFor
        /// take; it checks the update thread alone.
        /// </summary>
        static bool Running(MainForm f, string a)
        {
            return Program.RunningThread != null && Program.RunningThread.IsAlive;
        }

        [Fact]
        public void FailedTaskStopsUpdateExportsLogAndExpandsPanel()
        {
            // A fresh data folder lets the test count exactly the log files this run exports.
            string data = Path.Combine(Path.GetTempPath(), "data-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Machine machine = new Machine();
            // The installer of the second task is missing.
            string setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GMLData.exe");
            // A copy is set aside and restored in finally, so the shared test folder is left
            // intact.
            File.Copy(setup, setup + ".away", true);
            File.Delete(setup);
            try
            {
                using (App app = new App())
                {
                    app.Ui((f, a) => { Click(f, "lbUpdate"); return 0; });
                    // The failure message must be answered before the run can be inspected.
                    Assert.StartsWith("The update did not complete.", app.Answer("MessageBoxForm", "OK"));
                    // Waits for the update thread to end before reading the window's state.
                    app.WaitFor((f, a) => !Running(f, a));

                    // The NX poll goes on after a failed run; it must not keep the program alive once closed.
                    string[] state = app.Ui((f, a) => new[] { Control(f, "txtLog").Text, Program.StopFlag.ToString(), (string)Control(f, "btExpand").Tag, f.Width.ToString(), Control(f, "lbUpdate").Enabled.ToString(),
                        (Program.CheckNXThread.IsAlive && Program.CheckNXThread.IsBackground).ToString() });
                    // The first task completed and the second failed, and no completion line for
                    // the whole update follows.
                    Assert.Contains("Task GML patch 1.0.1 completed.", state[0]);
                    Assert.Contains("Task GML data 1.0.1 failed with", state[0]);
                    Assert.DoesNotContain("Update version completed.", state[0]);
                    // The expected state is StopFlag set, the panel EXPANDED at width 950, Update
                    // enabled again, and the NX poll thread alive as a background thread.
                    Assert.Equal(new[] { "True", "EXPANDED", "950", "True", "True" }, state.Skip(1));
                }
                // The version stays 1.0.0 because the update-version step never ran.
                Assert.Equal("1.0.0", machine.Get(Machine.Uninstall + Machine.GML, "DisplayVersion"));
                // Exactly one log file is exported.
                Assert.Single(Directory.GetFiles(Path.Combine(data, "Roaming", "Bravitro")));
            }
            finally
            {
                File.Copy(setup + ".away", setup, true);
            }
        }

        [Fact]
        public void CADWithSeveralAddonsAsksWhichVersionToInstall()
        {
            // Lists the queued Catia add-on tasks as "file parameters version", one per line; the
            // result is empty when none are queued.
            Func<MainForm, string, string> queued = (f, a) => string.Join("\n", UpdateTaskManage.Instance.Tasks.OfType<UpdateTask>()
                .Where(t => t.AddonCategory == "Catia").Select(t => Path.GetFileName(t.Command) + " " + t.Parameters + " " + t.Version));
            Machine machine = new Machine();
            using (App app = new App())
            {
                app.Ui((f, a) => { Click(f, "lbCatia"); return 0; });
                app.Post((f, a) => Call(f, "InstallNewAddon"));
                string texts = app.Window("VersionSelFrom", (form, a) =>
                {
                    System.Windows.Forms.ComboBox combo = form.Controls.Find("cbCAD0", true).OfType<System.Windows.Forms.ComboBox>().Single();
                    string shown = form.Text + "|" + form.Controls.Find("lbCAD0", true)[0].Text + "|" + string.Join(",", combo.Items.Cast<string>());
                    // Picks the second item, R30 at version 1.1.0.
                    combo.SelectedIndex = 1;
                    form.AcceptButton.PerformClick();
                    return shown;
                });
                Assert.Equal("Select version|Catia|Catia Add-on R28 1.0.0,Catia Add-on R30 1.1.0", texts);
                // Only the main window is left once the dialog has closed.
                app.WaitFor((f, a) => System.Windows.Forms.Application.OpenForms.Count == 1);
                // The R30 choice queues the setup with the B30 folder and version 1.1.0.
                Assert.Equal("CatiaAddonSetup.exe \"" + machine.Folder + "/programs/Catia/B30\" B30 1.1.0", app.Ui(queued));
            }

            // Cancel installs nothing.
            new Machine();
            using (App app = new App())
            {
                app.Ui((f, a) => { Click(f, "lbCatia"); return 0; });
                app.Post((f, a) => Call(f, "InstallNewAddon"));
                // Cancelling the version dialog must queue nothing.
                app.Answer("VersionSelFrom", "Cancel");
                app.WaitFor((f, a) => System.Windows.Forms.Application.OpenForms.Count == 1);
                Assert.Equal("", app.Ui(queued));
            }
        }

        [Fact]
        public void ClosingWhileUpdateRunsAsksAndNoKeepsWindow()
        {
            new Machine();
            // Six seconds keeps the update running while the close is attempted.
            Environment.SetEnvironmentVariable("SETUP_SECONDS", "6");
            try
            {
                using (App app = new App())
                {
                    app.Ui((f, a) => { Click(f, "lbUpdate"); return 0; });
                    app.WaitFor(Running);
                    app.Post((f, a) => f.Close());
                    Assert.StartsWith("An update is running. Quit anyway?", app.Answer("MessageBoxForm", "No"));
                    // Gives a close time to happen, had No been ignored.
                    Thread.Sleep(500);
                    Assert.False(app.IsClosed);
                    Assert.True(app.Ui((f, a) => f.Visible && Running(f, a)));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("SETUP_SECONDS", null);
            }
        }

        [Fact]
        public void RunningNXInstallerStopsTheCloseQuestion()
        {
            // NX without its add-on and nothing else pending: Update runs the NX installer.
            Machine machine = new Machine();
            machine.Remove(Machine.Uninstall + "{6F1C2A10-0000-4000-8000-00000000A101}");
            // Setting GML to 1.0.1 leaves no GML update pending.
            machine.Set(Machine.Uninstall + Machine.GML, "DisplayVersion", "1.0.1");
            Environment.SetEnvironmentVariable("SETUP_SECONDS", "20");
            try
            {
                using (App app = new App())
                {
                    app.Ui((f, a) => { Click(f, "lbNX"); Click(f, "lbUpdate"); return 0; });
                    // Waits until checknx reads 1 before closing.
                    app.WaitFor((f, a) => Get<int>(f, "checknx") == 1, null, 15);
                    Assert.True(app.Ui(Running));
                    app.Post((f, a) => f.Close());
                    // Polls for up to five seconds; the window must close with no question asked.
                    for (int i = 0; i < 50 && !app.IsClosed; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.True(app.IsClosed);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("SETUP_SECONDS", null);
                // Ends any installer process the test left running.
                foreach (Process p in Process.GetProcessesByName("V380NXsetup"))
                {
                    p.Kill();
                }
            }
        }
    }
}
