/*
 * Runs the real program through stubs/start.sh and drives its window with xdotool: mouse clicks
 * scaled to the window's actual size, plus Return key presses. Started launches the script,
 * collects its stdout and stderr, reads the sample machine folder from the script's output, and
 * finds the new "AutoUpdate Tool" window by comparing window lists taken before and after the
 * launch. The tests then check the files the run leaves in that folder: the install record,
 * registry value files and the log. Until polls a condition and fails the test on timeout, and
 * Dispose kills the program if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using static AutoUpdate.Tests.Harness;

namespace AutoUpdate.Tests
{
    /// <summary>
    /// The README's start command (stubs/start.sh), driven with xdotool as a person does.
    /// </summary>
    public class EndToEndTests
    {
        class Started : IDisposable
        {
            public readonly Process Process = new Process();
            public readonly string Folder;
            readonly StringBuilder m_Output = new StringBuilder();
            string m_Window;

            public Started(string path = null, string data = null)
            {
                Process.StartInfo = new ProcessStartInfo("sh", Path.Combine(Machine.Repo, "stubs", "start.sh"))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                // With no path this is just the inherited PATH; a test passes a folder plus ":" so
                // its programs are found first.
                Process.StartInfo.EnvironmentVariables["PATH"] = path + Environment.GetEnvironmentVariable("PATH");
                Process.StartInfo.EnvironmentVariables["XDG_DATA_HOME"] = data ?? Path.GetTempPath();
                // The child must not inherit the test process's HKLM_ROOT.
                Process.StartInfo.EnvironmentVariables.Remove("HKLM_ROOT");
                // Both streams are read on pool threads, so every access to m_Output takes the
                // same lock.
                Process.OutputDataReceived += (s, e) => { lock (m_Output) { m_Output.AppendLine(e.Data); } };
                Process.ErrorDataReceived += (s, e) => { lock (m_Output) { m_Output.AppendLine(e.Data); } };
                // Taken before Start so that every window listed here is excluded when looking for
                // the new one.
                string[] before = Xdotool("search --name \"AutoUpdate Tool\"").Split('\n');
                Process.Start();
                Process.BeginOutputReadLine();
                Process.BeginErrorReadLine();
                Until(() => Output.Contains("sample machine: "));
                // "sample machine: " is 16 characters, so Substring(16) leaves only the folder
                // path.
                Folder = Output.Split('\n').First(l => l.StartsWith("sample machine: ")).Substring(16).Trim();
                // Its window is the one that was not there before; it is raised over any other.
                Until(() => (m_Window = Xdotool("search --name \"AutoUpdate Tool\"").Split('\n').Except(before).FirstOrDefault()) != null);
                Xdotool("windowraise " + m_Window);
                // Leaves time for the raised window to settle before the first click.
                Thread.Sleep(1500);
            }

            public string Output
            {
                get { lock (m_Output) { return m_Output.ToString(); } }
            }

            /// <summary>
            /// Clicks a point given in the main window's design size, 411 x 550.
            /// </summary>
            public void Click(int x, int y)
            {
                // Takes the last line of getwindowgeometry output, splits it at the colon and then
                // at "x" to get width and height.
                string[] size = Xdotool("getwindowgeometry " + m_Window).Split('\n').Last().Split(':')[1].Trim().Split('x');
                // For example, in an 822 x 1100 window, Click(200, 281) moves to 400, 562.
                Xdotool(string.Format("mousemove --window {0} {1} {2} click 1", m_Window, x * int.Parse(size[0]) / 411, y * int.Parse(size[1]) / 550));
                Thread.Sleep(500);
            }

            public void Dispose()
            {
                if (!Process.HasExited)
                {
                    Process.Kill();
                }
            }
        }

        static string Xdotool(string args)
        {
            Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return output;
        }

        static void Until(Func<bool> done, int seconds = 30)
        {
            // Polls ten times a second, so the default of 30 allows 300 tries, then checks once
            // more and fails with "timed out".
            for (int i = 0; i < seconds * 10 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done(), "timed out");
        }

        static string[] Lines(string file)
        {
            // A file that does not exist yet reads as no lines, so polling can start before the
            // program writes it.
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        [Fact]
        public void UpdateRunsEveryTaskAndTheCheckedAddonThenExits()
        {
            using (Started app = new Started())
            {
                string installed = Path.Combine(app.Folder, "app", "installed.txt");
                app.Click(200, 281);    // AutoCAD
                app.Click(330, 514);    // Update
                // Also stops if the program exits, so a crash fails fast and the message below
                // shows the lines and output.
                Until(() => Lines(installed).Length == 4 || app.Process.HasExited);
                Assert.True(Lines(installed).Length == 4, string.Join("\n", Lines(installed)) + "\n" + app.Output);
                // The completion message, then the program exits.
                for (int i = 0; i < 30 && !app.Process.HasExited; i++)
                {
                    Thread.Sleep(1000);
                    // One Return per second dismisses any open message box until the program
                    // exits, with up to 30 tries.
                    Xdotool("key Return");
                }
                Assert.True(app.Process.HasExited);
                Assert.Equal(0, app.Process.ExitCode);

                // The GML tasks run before the checked AutoCAD add-on; an empty parameter still
                // leaves the space after the command name.
                Assert.Equal(new[]
                {
                    "GMLPatch.exe /folder " + app.Folder + "/programs/GML",
                    "GMLData.exe ",
                    "ACADAddonSetup.exe " + app.Folder + "/programs/AutoCAD",
                    "ACADAddonConfig.exe /folder ",
                }, Lines(installed));
                // Each registry value is a file named after the value, inside folders that follow
                // the key path.
                string registry = Path.Combine(app.Folder, "registry", "SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Uninstall", Machine.GML);
                Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(registry, "DisplayVersion")));
                string log = File.ReadAllText(Path.Combine(app.Folder, "app", "AutoUpdate.log"));
                Assert.Contains("Task (OCX) execute: regsvr32 /s " + app.Folder + "/programs/GML\\GMLView.ocx", log);
                Assert.Contains("Task GML viewer control completed.", log);
                // A failed licence step is logged, but the run still exits with code 0.
                Assert.Contains("Authorize LicenseTool.exe /activate failed with code 1: licence refused", log);
            }
        }

        [Fact]
        public void HelpOpensTheLanguagePageElseExportsTheLog()
        {
            string opener = Opener();
            string data = Path.Combine(opener, "data");
            // Puts the opener folder first on PATH and sends application data to a fresh folder,
            // so both can be checked afterwards.
            using (Started app = new Started(opener + ":", data))
            {
                app.Click(36, 76);      // Help
                Until(() => Lines(Path.Combine(opener, "opened.txt")).Length == 1);
                Assert.Equal(app.Folder + "/app/help/help_en-US.html", Lines(Path.Combine(opener, "opened.txt"))[0]);
                // Opening the help page must not create the export folder.
                Assert.False(Directory.Exists(Path.Combine(data, "Roaming")));

                // With no help folder, Help falls back to exporting the log and showing it in
                // NOTEPAD.EXE.
                Directory.Delete(Path.Combine(app.Folder, "app", "help"), true);
                app.Click(36, 76);
                Until(() => app.Output.Contains("NOTEPAD.EXE: " + data + "/Roaming/Bravitro/"));
                // Still one line: the fallback opened nothing through the opener.
                Assert.Single(Lines(Path.Combine(opener, "opened.txt")));
            }
        }
    }
}
