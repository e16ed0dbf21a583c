using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace GameFix.Tests
{
    /// <summary>
    /// Points the program at the Windows stand-in of stubs/ (a scratch copy of its Windows folder, its
    /// registry, its msiexec/wusa on PATH) before any test reaches the system, and answers message boxes.
    /// </summary>
    static class StandIn
    {
        public static readonly string Repo;
        public static readonly string Scratch;
        public static readonly string WinDir;

        static StandIn()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            Repo = d;
            Scratch = Path.Combine(Path.GetTempPath(), "gamefix-tests-" + Guid.NewGuid().ToString("N"));
            WinDir = Path.Combine(Scratch, "Windows");
            Copy(Path.Combine(Repo, "stubs", "windows"), WinDir);
            Environment.SetEnvironmentVariable("GAMEFIX_WINDIR", WinDir);
            Environment.SetEnvironmentVariable("GAMEFIX_REGISTRY", Path.Combine(Repo, "stubs", "registry"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>Call first in a test that reaches the system, so the stand-in is in place.</summary>
        public static void Ready() { }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string s in Directory.GetDirectories(from)) Copy(s, Path.Combine(to, Path.GetFileName(s)));
        }

        /// <summary>A new empty folder under the scratch folder.</summary>
        public static string NewDir(string name)
        {
            string d = Path.Combine(Path.Combine(Scratch, Guid.NewGuid().ToString("N").Substring(0, 8)), name);
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Answers every message box shown while the returned list is in use, and collects their texts.
        /// Dispose the timer (the list's owner) by calling Stop.
        /// </summary>
        public static List<string> Answer(DialogResult answer, out Timer timer)
        {
            List<string> texts = new List<string>();
            Timer t = new Timer();
            t.Interval = 100;
            t.Tick += delegate
            {
                Form[] open = new Form[Application.OpenForms.Count];
                ((System.Collections.ICollection)Application.OpenForms).CopyTo(open, 0);
                foreach (Form f in open)
                {
                    if (f.GetType().Name != "MessageBoxForm") continue;
                    texts.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                    f.DialogResult = answer;
                }
            };
            t.Start();
            timer = t;
            return texts;
        }

        /// <summary>Pumps messages until the condition holds or the time runs out.</summary>
        public static bool WaitFor(Func<bool> done, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return done();
        }

        /// <summary>Runs a console mode and returns what it printed.</summary>
        public static string Output(Func<int> run, out int code)
        {
            TextWriter old = Console.Out;
            StringWriter w = new StringWriter();
            Console.SetOut(w);
            try { code = run(); }
            finally { Console.SetOut(old); }
            return w.ToString();
        }

        public static T Field<T>(object o, string name) where T : class
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o) as T;
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }
    }
}
