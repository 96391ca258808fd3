/*
 * Shared helpers that let the tests drive MainForm without showing it. Reflection reads and writes
 * private fields and calls private methods by name, Answer closes message and file dialogs that
 * appear during a call, and CopyServer gives each test a private copy of the sample server tree.
 * Test parallelisation is switched off for the assembly because tests change the working folder,
 * PATH and the saved licence state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DummyConfiguratorV2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DummyConfigurator.Tests
{
    /// <summary>Reflection, dialog answering and server-copy helpers shared by the tests.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Server scripts are stored in code page 936, so every Read and Write uses this encoding.
        /// </summary>
        public static readonly Encoding Gbk = Encoding.GetEncoding(936);
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static string RepoRoot
        {
            get
            {
                // Walks up from the output folder to the first parent that holds a stubs folder.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return dir;
            }
        }

        public static string Stubs { get { return Path.Combine(RepoRoot, "stubs"); } }

        /// <summary>A fresh copy of stubs/MirServer in a temporary folder.</summary>
        public static string CopyServer()
        {
            // A new GUID name per call, so copies never collide.
            string dst = Path.Combine(Path.GetTempPath(), "MirServer_" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(Stubs, "MirServer"), dst);
            return dst;
        }

        /// <summary>
        /// Recursive copy; File.Copy without overwrite throws on an existing file, which a new
        /// folder never has.
        /// </summary>
        private static void Copy(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(src)) Copy(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        public static string Read(string root, string relative)
        {
            // Relative paths are written with backslashes as on the server and converted to the
            // platform separator.
            return File.ReadAllText(Path.Combine(root, relative.Replace('\\', Path.DirectorySeparatorChar)), Gbk);
        }

        public static void Write(string root, string relative, string text)
        {
            File.WriteAllText(Path.Combine(root, relative.Replace('\\', Path.DirectorySeparatorChar)), text, Gbk);
        }

        /// <summary>A MainForm pointed at the given server root (blank, as the program opens it, when null).</summary>
        public static MainForm Form(string root = null)
        {
            var form = new MainForm();
            if (root != null) Get<TextBox>(form, "txtServer").Text = root;
            return form;
        }

        public static T Get<T>(object target, string field)
        {
            // target may be a Type for static fields, in which case GetValue gets null as its
            // instance.
            Type t = target as Type ?? target.GetType();
            return (T)t.GetField(field, Any).GetValue(target is Type ? null : target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, Any).SetValue(target, value);
        }

        public static object Call(object target, string method, params object[] args)
        {
            Type t = target as Type ?? target.GetType();
            // Picks the method by name and argument count; Single throws if none or several match,
            // so overloads must differ in count.
            MethodInfo m = t.GetMethods(Any).Single(x => x.Name == method && x.GetParameters().Length == args.Length);
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public static NumberBox Num(MainForm form, string field) { return Get<NumberBox>(form, field); }

        /// <summary>
        /// Runs the action; every message box it opens is answered with <paramref name="answer"/> and its
        /// text kept, and a file dialog is given <paramref name="fileName"/> and confirmed.
        /// </summary>
        public static List<string> Answer(Action action, DialogResult answer = DialogResult.OK, string fileName = null)
        {
            var texts = new List<string>();
            var seen = new HashSet<Form>();
            // A Windows Forms timer ticks on the UI thread even while action waits inside a modal
            // dialog's message loop, so it can reach the dialogs that block the call.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // seen makes each form handled once, since a closing box can stay in OpenForms
                    // for another tick.
                    if (!f.Visible || !seen.Add(f)) continue;
                    Type type = f.GetType();
                    if (type.Name == "MessageBoxForm")
                    {
                        // msgbox_text, owner and fileNameComboBox are private members of the
                        // Windows Forms implementation the tests run on.
                        texts.Add((string)type.GetField("msgbox_text", Any).GetValue(f));
                        // Setting DialogResult closes the modal box and returns answer to the code
                        // that showed it.
                        f.DialogResult = answer;
                    }
                    else if (type.Name == "DialogForm" && fileName != null)
                    {
                        object dialog = type.GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).GetValue(f);
                        var fd = typeof(FileDialog);
                        ((ComboBox)fd.GetField("fileNameComboBox", Any).GetValue(dialog)).Text = fileName;
                        // Fills the file name box and presses the dialog's open or save button as
                        // a user would.
                        fd.GetMethod("OnClickOpenSaveButton", Any).Invoke(dialog, new object[] { null, EventArgs.Empty });
                    }
                }
            };
            // The timer only ticks while a message loop runs, so a call that shows no dialog gets
            // no tick and returns an empty list.
            timer.Start();
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
            return texts;
        }
    }

    /// <summary>Starts the licence server stand-in (stubs/license_server.py) for a test class.</summary>
    public sealed class LicenseServer : IDisposable
    {
        private Process process;

        public LicenseServer() { Start(); }

        /// <summary>
        /// Reads the port from the LicenseServer app setting, starts the Python script on it, and
        /// polls up to 50 times 100 ms apart until a TCP connect succeeds; if none does it returns
        /// silently.
        /// </summary>
        public void Start()
        {
            var server = new Uri(System.Configuration.ConfigurationManager.AppSettings["LicenseServer"]);
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Ui.Stubs, "license_server.py") + "\" " + server.Port) { UseShellExecute = false });
            for (int i = 0; i < 50; i++)
            {
                try { using (new System.Net.Sockets.TcpClient(server.Host, server.Port)) return; }
                catch { Thread.Sleep(100); }
            }
        }

        public void Stop()
        {
            // Stop can run twice, from ServerDownGivesNetworkCode and from Dispose; the HasExited
            // check makes a second call do nothing.
            if (process != null && !process.HasExited) { process.Kill(); process.WaitForExit(); }
        }

        public void Dispose() { Stop(); }
    }
}
