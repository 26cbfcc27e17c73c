/*
 * Checks the updater's rules without its main window. Each config test writes XML to a uniquely
 * named temporary file, reads it through ReadConfig via Isolated.Run, and then deletes the file.
 * The task-list tests first build a Machine and call Isolated.LoadProgram before touching Config
 * or UpdateTaskManage. They then compare the tasks that a program's version steps produce, the
 * counts of shown tasks, parallel runs, log output by level, the English fallback for missing
 * texts and a refused authorisation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AutoUpdate.Tests
{
    /// <summary>
    /// The rules of the configuration, the task list, logging, languages and authorisation,
    /// without the main window.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// A config that passes every check: a CAD add-on of category GML, a logger element of type
        /// WRN whose content is no, program P with an exe task numbered 1 and an update-version
        /// task numbered 2, and two auth entries. The rejection test builds each broken case by a
        /// Replace on one exact substring of this text, so those substrings must stay as written.
        /// </summary>
        const string ValidConfig = @"<config>
  <CAD><NX><x64>SOFTWARE\CAD\NX</x64>
    <add-on><CAD name='NX Add-on' category='GML'><GML_64bit><file>a.exe</file></GML_64bit></CAD></add-on>
  </NX></CAD>
  <logger type='WRN'>no</logger>
  <updater><programs><program name='P' category='GML'><UID>U</UID>
    <task no='1' type='exe'><file>p.exe</file></task>
    <task no='2' type='update-version'><hkey>DisplayVersion</hkey><value>1.0.1</value></task>
  </program></programs></updater>
  <authorize><auth>LicenseTool.exe /activate</auth><auth>Other.exe</auth></authorize>
</config>";

        /// <summary>
        /// Reads the config file named by arg with logging switched on beforehand, and returns
        /// "state message", "IsLogger level" and the authorize entries.
        /// </summary>
        static string[] ReadConfig(string file)
        {
            // Switched on before reading, so the result shows the logger element turning it off:
            // the valid config yields "False State_Warnning", with WRN giving the Warnning level.
            Program.IsLogger = true;
            Result<bool> result = Config.Instance.ReadConfigFile(file);
            // The order is fixed so that one test compares all three strings while another reads
            // only index 0; the authorize entries come out as "LicenseTool.exe
            // /activate|Other.exe".
            return new[]
            {
                result.State + " " + result.Message,
                Program.IsLogger + " " + Logger.Instance.Level,
                string.Join("|", Config.Instance.Authorizes),
            };
        }

        static string[] Read(string xml)
        {
            // A GUID in the name keeps repeated or concurrent runs from writing to the same file.
            string file = Path.Combine(Path.GetTempPath(), "config-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, xml);
            try
            {
                // The path is passed as the argument of ReadConfig rather than captured in a
                // lambda.
                return Isolated.Run<string[]>(ReadConfig, file);
            }
            finally
            {
                // The file is deleted even when reading throws, so temporary configs do not pile
                // up.
                File.Delete(file);
            }
        }

        [Fact]
        public void ReadConfigFileAppliesLoggerAndAuthorize()
        {
            // The valid config gives an empty message, hence the trailing space in "OK ".
            Assert.Equal(new[] { "OK ", "False State_Warnning", "LicenseTool.exe /activate|Other.exe" }, Read(ValidConfig));
        }

        [Fact]
        public void ReadConfigFileRejectsBrokenEntries()
        {
            // A path that does not exist is read directly, without Read, since there is nothing to
            // write.
            Assert.Equal("NG Not found config file.", Isolated.Run<string[]>(ReadConfig, "/nonexistent/config.xml")[0]);
            // Drops the category attribute from the add-on's CAD element only, leaving the
            // program's category in place.
            Assert.Equal("NG Not found category attribute on add-on/CAD label.",
                Read(ValidConfig.Replace(" category='GML'><GML_64bit>", "><GML_64bit>"))[0]);
            // Two tasks that both carry number 1; only the NG state is checked, not the message.
            Assert.StartsWith("NG ", Read(ValidConfig.Replace("no='2'", "no='1'"))[0]);
            // A task type other than exe or update-version is rejected.
            Assert.Equal("NG Unknow task type.", Read(ValidConfig.Replace("type='exe'", "type='msi'"))[0]);
            // An exe task with no file child.
            Assert.Equal("NG Not found 'file' feature in task node.", Read(ValidConfig.Replace("<file>p.exe</file>", ""))[0]);
        }

        /// <summary>
        /// Gives a comparable name: a single UpdateTask by its Name, a ParallelTask as its members'
        /// names in brackets, such as "[GML viewer control, GML data 1.0.1]". Any other IFTask type
        /// fails the cast.
        /// </summary>
        static string Describe(IFTask task)
        {
            ParallelTask group = task as ParallelTask;
            if (group == null)
            {
                return ((UpdateTask)task).Name;
            }
            return "[" + string.Join(", ", Enumerable.Range(0, group.Count).Select(i => group[i].Name)) + "]";
        }

        [Fact]
        public void LoadTaskFollowsTheStepsOfTheVersion()
        {
            // Built only for its effect; the reference is not kept.
            new Machine();
            string[] tasks = Isolated.Run(a =>
            {
                Isolated.LoadProgram();
                Config.ProgConfig gml = Config.Instance.Programs["GML"];
                // With "1,2|3,x,9" the expected list is task 1, then 2 and 3 joined by the bar
                // into one group; "x" and "9" add no task.
                gml.Steps["1.0.0"].StepValue = "1,2|3,x,9";
                // Loading 0.9.0 returns NG; the list checked afterwards is the one from the 1.0.0
                // load that follows.
                Result<bool> missing = UpdateTaskManage.Instance.LoadTask(gml, "0.9.0");
                Result<bool> loaded = UpdateTaskManage.Instance.LoadTask(gml, "1.0.0");
                return new[] { missing.State + " " + loaded.State }.Concat(UpdateTaskManage.Instance.Tasks.Select(Describe)).ToArray();
            });
            Assert.Equal(new[] { "NG OK", "GML patch 1.0.1", "[GML viewer control, GML data 1.0.1]" }, tasks);
        }

        [Fact]
        public void LoadTaskBuildsEachTaskFromTheProgramEnvironment()
        {
            // Kept so that its Folder can build the expected paths.
            Machine machine = new Machine();
            string[] tasks = Isolated.Run(a =>
            {
                Isolated.LoadProgram();
                UpdateTaskManage.Instance.LoadTask(Config.Instance.Programs["GML"], "1.0.0");
                List<IFTask> list = UpdateTaskManage.Instance.Tasks;
                // The indexes follow the default 1.0.0 steps: an exe task, then a group whose
                // first member registers an OCX, then the update-version task.
                UpdateTask exe = (UpdateTask)list[0], ocx = ((ParallelTask)list[1])[0], update = (UpdateTask)list[2];
                // WorkingFolder comes first only so that the expected exe command can be built
                // from it.
                return new[] { UpdateEnv.Instance.WorkingFolder, exe.Command, exe.Parameters, ocx.Command, ocx.Parameters, update.RegistryPath };
            });
            // The folder keeps forward slashes while the OCX parameter adds a backslash before the
            // file name, so the expected strings mix both.
            string gml = machine.Folder + "/programs/GML";
            // Skip(1) drops the working folder, which serves only to build the first expected
            // command.
            Assert.Equal(new[]
            {
                tasks[0] + "GMLPatch.exe",
                "/folder \"" + gml + "\"",
                "regsvr32",
                "/s " + gml + "\\GMLView.ocx",
                Machine.Uninstall + Machine.GML,
            }, tasks.Skip(1));
        }

        [Fact]
        public void ShowTaskCountsCountUpdateVersionTasksOnly()
        {
            new Machine();
            int[] counts = Isolated.Run(a =>
            {
                Isolated.LoadProgram();
                UpdateTaskManage manage = UpdateTaskManage.Instance;
                manage.LoadTask(Config.Instance.Programs["GML"], "1.0.0");
                // Both counts are taken before anything runs, so the completed count starts at 0.
                int shown = manage.GetShowTasks(), before = manage.GetCompletedShowTasks();
                // Completing the exe task leaves the count at 0, because exe tasks are not
                // counted.
                manage.Tasks[0].IsCompleted = true;
                int afterExe = manage.GetCompletedShowTasks();
                // Running index 2, the update-version task, raises the completed count to 1.
                manage.Tasks[2].Start();
                return new[] { shown, before, afterExe, manage.GetCompletedShowTasks() };
            });
            // Steps 1,2|3,4,5,6: task 4, and the group 2|3, whose type defaults to UpdateVersion.
            Assert.Equal(new[] { 2, 0, 0, 1 }, counts);
        }

        /// <summary>
        /// Two installer tasks from the test binary folder that record each status as "row status".
        /// Both tasks may report at the same moment, so the list is locked.
        /// </summary>
        static ParallelTask InstallerGroup(List<string> seen)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            ParallelTask group = new ParallelTask();
            group.AddTask(new UpdateTask { Name = "patch", Row = "patch", Command = Path.Combine(folder, "GMLPatch.exe"), Parameters = "a" });
            group.AddTask(new UpdateTask { Name = "data", Row = "data", Command = Path.Combine(folder, "GMLData.exe"), Parameters = "b" });
            group.OnRefreshStatus = (row, status, message) =>
            {
                lock (seen)
                {
                    seen.Add(row + " " + status);
                }
            };
            return group;
        }

        [Fact]
        public void ParallelTaskRunsItsTasksTogetherAndWaitsForAll()
        {
            // Clears the installed record so that InstalledLines shows only this run.
            File.Delete(Machine.Installed);
            List<string> seen = new List<string>();
            ParallelTask group = InstallerGroup(seen);
            Stopwatch watch = Stopwatch.StartNew();
            // At 2 seconds each, running one task after the other would take at least 4 seconds,
            // so an elapsed time between 2 and 3.9 shows that the tasks overlapped.
            Environment.SetEnvironmentVariable("SETUP_SECONDS", "2");
            try
            {
                group.Start();
            }
            finally
            {
                // Reset in finally so that later tests see the default.
                Environment.SetEnvironmentVariable("SETUP_SECONDS", null);
            }
            Assert.InRange(watch.Elapsed.TotalSeconds, 2, 3.9);
            Assert.True(group.IsCompleted && group[0].IsCompleted && group[1].IsCompleted);
            // Sorted because the order in which the two tasks report varies from run to run.
            Assert.Equal(new[] { "data OK", "data Running", "patch OK", "patch Running" }, seen.OrderBy(s => s));
            Assert.Equal(new[] { "GMLData.exe b", "GMLPatch.exe a" }, Machine.InstalledLines().OrderBy(s => s));
        }

        [Fact]
        public void ParallelTaskStartsAgainOnTheNextRun()
        {
            List<string> seen = new List<string>();
            ParallelTask group = InstallerGroup(seen);
            // The first run, which completes normally.
            group.Start();
            // A second run, as UpdateTaskManage.Start makes it after a failed task: the callback is
            // set again, then the group started.
            Thread second = new Thread(() =>
            {
                group.OnRefreshStatus = (row, status, message) => { };
                group.Start();
            });
            // A background thread, so a second Start that never returns cannot keep the test
            // process alive after the Join gives up.
            second.IsBackground = true;
            second.Start();
            // The ten-second limit turns a hang into a failure with a message.
            Assert.True(second.Join(TimeSpan.FromSeconds(10)), "the second Start did not return");
        }

        [Fact]
        public void LoggerWritesUpToItsLevelWhileSwitchedOn()
        {
            string[] logs = Isolated.Run(a =>
            {
                // The log sits next to the test binaries; deleting it first means only this test's
                // lines are read.
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate.log");
                File.Delete(file);
                Program.IsLogger = true;
                // At the Warnning level, Error and Warnning lines are written and Information
                // lines are not, as the asserts check.
                Logger.Instance.Level = LOGGER_STATE.State_Warnning;
                Logger.Instance.Write(LOGGER_STATE.State_Error, "error line");
                Logger.Instance.Write(LOGGER_STATE.State_Warnning, "warning line");
                Logger.Instance.Write(LOGGER_STATE.State_Information, "information line");
                string written = File.ReadAllText(file);
                File.Delete(file);
                // After logging is switched off, an error write must not recreate the file that
                // was just deleted.
                Program.IsLogger = false;
                Logger.Instance.Write(LOGGER_STATE.State_Error, "error line");
                return new[] { written, File.Exists(file).ToString() };
            });
            Assert.Contains("[State_Error] error line", logs[0]);
            Assert.Contains("[State_Warnning] warning line", logs[0]);
            Assert.DoesNotContain("information line", logs[0]);
            Assert.Equal("False", logs[1]);
        }

        [Fact]
        public void GetLanguageFallsBackToEnglish()
        {
            string[] texts = Isolated.Run(a =>
            {
                Language language = Language.Instance;
                language.LoadL18Resource(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language.xml"));
                return new[]
                {
                    language.GetLanguage("MF_UPDATE", "ja-JP"),
                    language.GetLanguage("MF_UPDATE", "fr-FR"),
                    language.GetLanguage("MF_UNKNOWN", "en-US"),
                    language.HasLang("ja-JP") + " " + language.HasLang("fr-FR"),
                };
            });
            // fr-FR has no text, so the English "Update" is returned; an unknown key gives an
            // empty string.
            Assert.Equal(new[] { "更新", "Update", "", "True False" }, texts);
        }

        [Fact]
        public void RefusedAuthorisationIsReportedAndTheAuthTaskStillCompletes()
        {
            Machine machine = new Machine();
            string[] auth = Isolated.Run(folder =>
            {
                Isolated.LoadProgram();
                // Called directly on this machine, the result is NG with the refusal text in
                // Value.
                Result<string> direct = AuthTask.ExecuteAuth(folder);
                UpdateTaskManage.Instance.LoadTask(Config.Instance.Programs["GML"], "1.0.0");
                // Index 4 of the default task list is taken as the auth task.
                UpdateTask task = (UpdateTask)UpdateTaskManage.Instance.Tasks[4];
                string reported = null;
                // Keeps only the last status reported.
                task.OnRefreshStatus = (row, status, message) => reported = status + " " + message;
                task.Start();
                return new[] { direct.State.ToString(), direct.Value, reported, task.IsCompleted.ToString() };
            }, machine.Folder + "/programs/GML");
            Assert.Equal("NG", auth[0]);
            Assert.Contains("licence refused: no licence server on this machine", auth[1]);
            // The task reports OK with the same refusal text, so a refusal is shown but does not
            // fail the task.
            Assert.Equal("OK " + auth[1], auth[2]);
            Assert.Equal("True", auth[3]);
        }
    }
}
