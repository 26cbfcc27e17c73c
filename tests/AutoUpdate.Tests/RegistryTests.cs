/*
 * Tests RegisterHelper and the start-up code that depends on it against the sample machine, where
 * each registry key is a folder and each value is a file. Machine sets or removes values between
 * calls, so a test can follow one helper across several machine states. Tests of UpdateEnv,
 * UpdateTaskManage and Config run inside Isolated.Run after Isolated.LoadProgram, and return
 * strings that the test then compares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace AutoUpdate.Tests
{
    /// <summary>
    /// The registry-backed code on a copy of the sample machine (stubs/machine), through the
    /// Advapi32 stand-in.
    /// </summary>
    public class RegistryTests
    {
        const string GmlKey = Machine.Uninstall + Machine.GML;
        const string CatiaKey = @"SOFTWARE\CAD\Catia\";

        static RegisterHelper Registry
        {
            get { return RegisterHelper.Instance; }
        }

        [Fact]
        public void GetMachineValueReadsOnlyValuesThatExistAndFit()
        {
            Machine machine = new Machine();
            // The key is accepted with or without the HKEY_LOCAL_MACHINE\ prefix.
            Result<string> found = Registry.GetMachineValue(@"HKEY_LOCAL_MACHINE\" + GmlKey, "DisplayVersion");
            Assert.Equal(ResultState.OK, found.State);
            Assert.Equal("1.0.0", found.Value);
            // A value that is missing from an existing key, and a key that is missing altogether,
            // both give NG rather than an empty value.
            Assert.Equal(ResultState.NG, Registry.GetMachineValue(GmlKey, "Publisher").State);
            Assert.Equal(ResultState.NG, Registry.GetMachineValue(@"SOFTWARE\CAD\SolidWorks", "InstallDir").State);
            Assert.Equal(ResultState.NG, Registry.OpenMachineHKEYPath(@"SOFTWARE\CAD\SolidWorks").State);
            // The value needs more than the 1024-byte buffer: ERROR_MORE_DATA.
            machine.Set(GmlKey, "Comments", new string('x', 2048));
            Assert.Equal(ResultState.NG, Registry.GetMachineValue(GmlKey, "Comments").State);
        }

        [Fact]
        public void SetMachineValueWritesWhatGetMachineValueReads()
        {
            Machine machine = new Machine();
            Assert.Equal(ResultState.OK, Registry.SetMachineValue(GmlKey, "DisplayVersion", "10.2.3").State);
            Assert.Equal("10.2.3", Registry.GetMachineValue(GmlKey, "DisplayVersion").Value);
            Assert.Equal("10.2.3", machine.Get(GmlKey, "DisplayVersion"));
            // Writing into a missing key fails and does not create its folder.
            Result<bool> missing = Registry.SetMachineValue(@"SOFTWARE\CAD\SolidWorks", "DisplayVersion", "1.0.1");
            Assert.Equal(ResultState.NG, missing.State);
            Assert.False(Directory.Exists(Path.Combine(machine.Folder, "registry/SOFTWARE/CAD/SolidWorks")));
        }

        [Fact]
        public void CatiaCoresAndFoldersComeFromEverySubkey()
        {
            Machine machine = new Machine();
            string b28 = machine.Folder + "/programs/Catia/B28", b30 = machine.Folder + "/programs/Catia/B30";
            // Key is the 32-bit (INTEL) core and Value the 64-bit one; only B30 is installed at
            // first.
            Assert.Equal(new KeyValuePair<bool, bool>(false, true), Registry.GetCATIACoreType(CatiaKey).Value);
            Assert.Equal(new KeyValuePair<string, string>("", b30), Registry.GetCATIAWorkingFolder(CatiaKey).Value);

            // B28 marked INTEL adds the 32-bit core and its folder, found in the Key slot.
            machine.Set(CatiaKey + "B28", "OSNAME", "INTEL");
            Assert.Equal(new KeyValuePair<bool, bool>(true, true), Registry.GetCATIACoreType(CatiaKey).Value);
            Assert.Equal(new KeyValuePair<string, string>(b28, b30), Registry.GetCATIAWorkingFolder(CatiaKey).Value);

            // An OSNAME with no DEST_FOLDER is enough for the core type but makes the folder
            // lookup fail.
            machine.Set(CatiaKey + "B31", "OSNAME", "WIN64");
            Assert.Equal(ResultState.OK, Registry.GetCATIACoreType(CatiaKey).State);
            Assert.Equal(ResultState.NG, Registry.GetCATIAWorkingFolder(CatiaKey).State);

            // Removed first so that B31 holds only DEST_FOLDER; with no OSNAME, both lookups fail.
            machine.Remove(CatiaKey + "B31");
            machine.Set(CatiaKey + "B31", "DEST_FOLDER", b30);
            Assert.Equal(ResultState.NG, Registry.GetCATIACoreType(CatiaKey).State);
            Assert.Equal(ResultState.NG, Registry.GetCATIAWorkingFolder(CatiaKey).State);
        }

        [Fact]
        public void ProEAndAutoCADFoldersAreFoundBelowTheirKeys()
        {
            Machine machine = new Machine();
            // ProE gives an array of folders; AutoCAD gives one folder, and NG for a key that is
            // not laid out for it.
            Assert.Equal(new[] { machine.Folder + "/programs/Creo7" }, Registry.GetProEWorkingFolder(@"SOFTWARE\CAD\ProE-CREO").Value);
            Assert.Equal(machine.Folder + "/programs/AutoCAD", Registry.GetAutoCADWorkingFolder(@"SOFTWARE\CAD\AutoCAD").Value);
            Assert.Equal(ResultState.NG, Registry.GetAutoCADWorkingFolder(@"SOFTWARE\CAD\ProE-CREO").State);
        }

        [Fact]
        public void InitializeRecordsWhatTheMachineHasInstalled()
        {
            Machine machine = new Machine();
            string[] env = Isolated.Run(a =>
            {
                // LoadProgram runs before any singleton is read, so UpdateEnv reflects this
                // machine.
                Isolated.LoadProgram();
                UpdateEnv u = UpdateEnv.Instance;
                UpdateEnv.ProgEnv gml = u.GetProgramEnv("GML").Value;
                return new[]
                {
                    string.Join(",", Config.Instance.CADVersion.Select(c => c.Name + "=" + u.IsCADInstalled(c.Name).Value)),
                    u.IsCADInstalled("Inventor").State.ToString(),
                    gml.IsInstall + " " + gml.Version + " " + gml.InstallFolder,
                    u.GetProgramEnv("GPL").Value.IsInstall.ToString(),
                    u.IsCADAddonInstall("NX").Value + " " + u.IsCADAddonInstall("AutoCAD").Value,
                    string.Join(",", u.GetCADAddonEnv("NX").Value.Select(p => p.Program.Name + " " + p.Version)),
                    u.GetCADAddonEnv("AutoCAD").Value.Count.ToString(),
                };
            });
            Assert.Equal(new[]
            {
                "NX=True,SolidWorks=False,Catia=True,ProE-CREO=True,AutoCAD=True",
                "NG",
                "True 1.0.0 " + machine.Folder + "/programs/GML",
                "False",
                "True False",
                "NXAddon 1.0.1",
                "0",
            }, env);
        }

        /// <summary>
        /// Starts the update-version task (4) and then the check-version task (5) of GML 1.0.0,
        /// with arg written into DisplayVersion between them (deleted when arg is empty), and
        /// returns the (row, status) reports and both tasks' IsCompleted.
        /// </summary>
        static string[] UpdateThenCheck(string arg)
        {
            Isolated.LoadProgram();
            UpdateTaskManage.Instance.LoadTask(Config.Instance.Programs["GML"], "1.0.0");
            // Indexes 2 and 3 of Tasks are the update-version and check-version tasks described
            // above.
            UpdateTask update = (UpdateTask)UpdateTaskManage.Instance.Tasks[2];
            UpdateTask check = (UpdateTask)UpdateTaskManage.Instance.Tasks[3];
            List<string> seen = new List<string>();
            // Rows are plain strings, so each status report reads as "row status".
            update.Row = "update";
            check.Row = "check";
            update.OnRefreshStatus = check.OnRefreshStatus = (row, status, message) => seen.Add(row + " " + status);
            update.Start();
            if (arg != null)
            {
                // HKLM_ROOT plus the key path with backslashes turned into slashes gives the
                // folder, and the value name is the file.
                string file = Path.Combine(Environment.GetEnvironmentVariable("HKLM_ROOT"), GmlKey.Replace('\\', '/'), "DisplayVersion");
                if (arg.Length == 0)
                {
                    File.Delete(file);
                }
                else
                {
                    File.WriteAllText(file, arg);
                }
            }
            // Runs after the registry change, so the check sees either the version the update
            // wrote or the value written here.
            check.Start();
            seen.Add(update.IsCompleted + " " + check.IsCompleted);
            return seen.ToArray();
        }

        [Fact]
        public void UpdateVersionTaskWritesTheVersionThatCheckVersionFinds()
        {
            Machine machine = new Machine();
            Assert.Equal(new[] { "update OK", "check OK", "True True" }, Isolated.Run<string[]>(UpdateThenCheck, null));
            // The update wrote 1.0.1 to the machine, and the check accepted it.
            Assert.Equal("1.0.1", machine.Get(GmlKey, "DisplayVersion"));
        }

        [Fact]
        public void CheckVersionMismatchReopensTheTaskBeforeIt()
        {
            string[] reopened = { "update OK", "check NG", "update NG", "False False" };
            new Machine();
            // Restoring 1.0.0 makes the check fail, which also reports the update task NG, and
            // neither counts as completed.
            Assert.Equal(reopened, Isolated.Run<string[]>(UpdateThenCheck, "1.0.0"));
            // A new Machine before the second run starts from the sample values again.
            new Machine();
            Assert.Equal(reopened, Isolated.Run<string[]>(UpdateThenCheck, ""));
        }

        /// <summary>
        /// "add-on name: core|command|parameters; ..." for every add-on of the shipped config, as
        /// its CAD's new-add-on task builds them, with the working folder written as WF/.
        /// </summary>
        static string[] AddonTasks(string arg)
        {
            Isolated.LoadProgram();
            // Flattens every add-on item of every CAD and sorts the lines, so their order does not
            // depend on dictionary order.
            return Config.Instance.CADAddonList.Values.SelectMany(addon => addon.Items.Values)
                .Select(item => item.Name + ": " + string.Join("; ", item.NewAddonTask.GetNewAddonTask(item)
                    .Select(t => t.AddonCoreType + "|" + t.Command.Replace(UpdateEnv.Instance.WorkingFolder, "WF/") + "|" + t.Parameters)))
                .OrderBy(line => line)
                .ToArray();
        }

        [Fact]
        public void NewAddonTasksFollowEachCadsInstallation()
        {
            Machine machine = new Machine();
            string wf = "WF/", programs = machine.Folder + "/programs/";
            // SolidWorks is not installed, so it gets no task; both Catia items install into the
            // only 64-bit folder, B30.
            Assert.Equal(new[]
            {
                "AutoCAD Add-on: 64bit|" + wf + "ACADAddonSetup.exe|\"" + programs + "AutoCAD\"",
                "Catia Add-on R28: 64bit|" + wf + "CatiaAddonSetup.exe|\"" + programs + "Catia/B30\" B28",
                "Catia Add-on R30: 64bit|" + wf + "CatiaAddonSetup.exe|\"" + programs + "Catia/B30\" B30",
                "NX Add-on: 64bit|" + wf + "V380NXsetup.exe|",
                "ProE-CREO Add-on: 64bit|" + wf + "ProEAddonSetup.exe|\"" + programs + "Creo7\"",
                "SolidWorks Add-on: ",
            }, Isolated.Run<string[]>(AddonTasks, null));

            // With a 32-bit B28 present, the R28 item gets two tasks: 32-bit into B28, then 64-bit
            // into B30.
            machine.Set(CatiaKey + "B28", "OSNAME", "INTEL");
            Assert.Equal(
                "Catia Add-on R28: 32bit|" + wf + "CatiaAddonSetup.exe|\"" + programs + "Catia/B28\" B28; "
                + "64bit|" + wf + "CatiaAddonSetup.exe|\"" + programs + "Catia/B30\" B28",
                Isolated.Run<string[]>(AddonTasks, null)[1]);
        }
    }
}
