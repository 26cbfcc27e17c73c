using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AutoUpdate;
using Xunit;
using static AutoUpdate.Tests.Harness;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpdate.Tests
{
    /// <summary>
    /// A copy of stubs/machine in a temporary folder, with the registry tree that HKLM_ROOT names.
    /// </summary>
    public class Machine
    {
        public static readonly string Repo = FindRepo();
        public const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        public const string GML = "{6F1C2A10-0000-4000-8000-00000000A001}";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid().ToString("N"));

        public Machine()
        {
            Copy(Path.Combine(Repo, "stubs", "machine", "registry"), Path.Combine(Folder, "registry"));
            Copy(Path.Combine(Repo, "stubs", "machine", "programs"), Path.Combine(Folder, "programs"));
            foreach (string file in Directory.GetFiles(Path.Combine(Folder, "registry"), "*", SearchOption.AllDirectories))
            {
                File.WriteAllText(file, File.ReadAllText(file).Replace("@MACHINE@", Folder));
            }
            Environment.SetEnvironmentVariable("HKLM_ROOT", Path.Combine(Folder, "registry"));
            File.Delete(Installed);
        }

        static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "machine")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string dir in Directory.GetDirectories(from))
            {
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
        }

        string KeyFolder(string key)
        {
            return Path.Combine(Folder, "registry", key.Replace('\\', '/'));
        }

        public void Set(string key, string name, string value)
        {
            Directory.CreateDirectory(KeyFolder(key));
            File.WriteAllText(Path.Combine(KeyFolder(key), name), value);
        }

        public string Get(string key, string name)
        {
            return File.ReadAllText(Path.Combine(KeyFolder(key), name));
        }

        public void Remove(string key)
        {
            Directory.Delete(KeyFolder(key), true);
        }

        /// <summary>
        /// What the installer stand-ins in the program's folder recorded.
        /// </summary>
        public static string Installed
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installed.txt"); }
        }

        public static string[] InstalledLines()
        {
            return File.Exists(Installed) ? File.ReadAllLines(Installed) : new string[0];
        }
    }

    /// <summary>
    /// Runs code in a new AppDomain, so the singletons start empty as in a new process. The
    /// delegates handed across may not capture variables; they take one string argument.
    /// </summary>
    public class Isolated : MarshalByRefObject
    {
        public static T Run<T>(Func<string, T> f, string arg = null)
        {
            AppDomain domain = AppDomain.CreateDomain("isolated", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                Isolated runner = (Isolated)domain.CreateInstanceAndUnwrap(typeof(Isolated).Assembly.FullName, typeof(Isolated).FullName);
                return (T)runner.Invoke(f, arg);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public object Invoke(Delegate f, object arg)
        {
            return f.DynamicInvoke(arg);
        }

        /// <summary>
        /// Reads config.xml and language.xml and fills UpdateEnv as Program.Main does.
        /// </summary>
        public static void LoadProgram()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Config.Instance.ReadConfigFile(Path.Combine(folder, "config.xml"));
            Language.Instance.LoadL18Resource(Path.Combine(folder, "language.xml"));
            UpdateEnv.Instance.WorkingFolder = folder.TrimEnd('/') + "/";
            UpdateEnv.Instance.Initialize();
        }
    }

    /// <summary>
    /// The program started by Program.Main in its own AppDomain and driven on its UI thread.
    /// </summary>
    public class App : IDisposable
    {
        readonly AppDomain m_Domain;
        readonly Driver m_Driver;

        public App()
        {
            m_Domain = AppDomain.CreateDomain("app", null, AppDomain.CurrentDomain.SetupInformation);
            m_Driver = (Driver)m_Domain.CreateInstanceAndUnwrap(typeof(Driver).Assembly.FullName, typeof(Driver).FullName);
            m_Driver.Start();
        }

        /// <summary>
        /// Runs f on the UI thread with the main window.
        /// </summary>
        public T Ui<T>(Func<MainForm, string, T> f, string arg = null)
        {
            return (T)m_Driver.Ui(f, arg);
        }

        /// <summary>
        /// Queues f on the UI thread and returns at once, for a step that opens a modal window.
        /// </summary>
        public void Post(Action<MainForm, string> f, string arg = null)
        {
            m_Driver.Post(f, arg);
        }

        public void WaitFor(Func<MainForm, string, bool> f, string arg = null, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10 && !Ui(f, arg); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(Ui(f, arg), "timed out");
        }

        /// <summary>
        /// Waits for a shown window of the given type (e.g. Mono's MessageBoxForm) and runs f on
        /// its thread.
        /// </summary>
        public T Window<T>(string type, Func<Form, string, T> f, string arg = null)
        {
            return (T)m_Driver.Window(type, f, arg);
        }

        /// <summary>
        /// Presses the button with the given text in a shown window of the given type and
        /// returns the window's texts.
        /// </summary>
        public string Answer(string type, string button)
        {
            return Window(type, (box, text) =>
            {
                string texts = Get<string>(box, "msgbox_text") + "|" + string.Join("|", box.Controls.Cast<Control>().Select(c => c.Text));
                box.Controls.Cast<Control>().OfType<Button>().First(b => b.Text == text).PerformClick();
                return texts;
            }, button);
        }

        public bool IsClosed
        {
            get { return m_Driver.IsClosed; }
        }

        public void Dispose()
        {
            m_Driver.Stop();
            AppDomain.Unload(m_Domain);
        }
    }

    public class Driver : MarshalByRefObject
    {
        MainForm m_Form;
        Thread m_Thread;

        public void Start()
        {
            m_Thread = new Thread(Program.Main);
            m_Thread.SetApartmentState(ApartmentState.STA);
            m_Thread.IsBackground = true;
            m_Thread.Start();
            Wait(() => (m_Form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null && m_Form.IsHandleCreated);
            m_Form.Invoke(new Action(Application.DoEvents));
        }

        static void Wait(Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            if (!done())
            {
                throw new TimeoutException();
            }
        }

        public object Ui(Delegate f, string arg)
        {
            return m_Form.Invoke(f, m_Form, arg);
        }

        public void Post(Delegate f, string arg)
        {
            m_Form.BeginInvoke(f, m_Form, arg);
        }

        public object Window(string type, Delegate f, string arg)
        {
            Form box = null;
            Wait(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f1 => f1.GetType().Name == type && f1.Visible)) != null);
            Thread.Sleep(300);
            return box.Invoke(f, box, arg);
        }

        public bool IsClosed
        {
            get { return !m_Thread.IsAlive; }
        }

        public void Stop()
        {
            // A running update is ended first, so closing asks nothing.
            if (Program.RunningThread != null)
            {
                Program.RunningThread.Abort();
                Program.RunningThread.Join(10000);
            }
            if (Program.CheckNXThread != null)
            {
                Program.CheckNXThread.Abort();
            }
            if (m_Form.IsHandleCreated)
            {
                m_Form.BeginInvoke(new Action(m_Form.Close));
            }
            m_Thread.Join(10000);
        }
    }

    public static class Harness
    {
        /// <summary>
        /// A folder for PATH with an xdg-open that records what it is asked to open in opened.txt.
        /// </summary>
        public static string Opener()
        {
            string opener = Path.Combine(Path.GetTempPath(), "open-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(opener);
            File.WriteAllText(Path.Combine(opener, "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"$(dirname \"$0\")/opened.txt\"\n");
            Process.Start("chmod", "+x " + Path.Combine(opener, "xdg-open")).WaitForExit();
            return opener;
        }

        public static T Get<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    return (T)field.GetValue(o);
                }
            }
            return default(T);
        }

        /// <summary>
        /// Calls a private method of the main window, as its event wiring does.
        /// </summary>
        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }

        public static Control Control(MainForm form, string name)
        {
            return Get<Control>(form, name);
        }

        /// <summary>
        /// A click as MEXLable receives it from the mouse.
        /// </summary>
        public static void Click(MainForm form, string name)
        {
            Call(Control(form, name), "OnClick", EventArgs.Empty);
        }
    }
}
