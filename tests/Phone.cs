using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using MT.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProfileTimer.Tests
{
    /// <summary>
    /// A folder laid out like the output folder (the programs and the device stand-ins), with a
    /// config.xml whose sessions for today are given in minutes from now. Every other day holds
    /// one silent session 08:00-09:00. m_AppPath points at it for the code run in this process.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        public const string OtherDaySession = "<session activate=\"08:00\" deactivate=\"09:00\" vibrate=\"off\" ring=\"off\" volume=\"1\" />";
        public static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(Phone).Assembly.CodeBase).LocalPath);
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pt-" + Guid.NewGuid().ToString("N"));

        public Phone(string todaySessions = OtherDaySession, int timerUpdateInterval = 1)
        {
            Directory.CreateDirectory(Folder);
            foreach (string file in new[] { "Scheduler.exe", "Evvivan.exe", "libcoredll.so", "libaygshell.so" })
                File.Copy(Path.Combine(Bin, file), Path.Combine(Folder, file));
            Declarations.m_AppPath = Folder;
            string days = string.Concat(new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
                DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }.Select(d => "<dayProfile day=\"" + d + "\">" +
                (d == DateTime.Today.DayOfWeek ? todaySessions : OtherDaySession) + "</dayProfile>\n"));
            File.WriteAllText(Path.Combine(Folder, "config.xml"), "<profileTimer>\n<version number=\"1.0\" />\n" +
                "<timerUpdateInterval minutes=\"" + timerUpdateInterval + "\" />\n" +
                "<default vibrate=\"off\" ring=\"on\" volume=\"4\" />\n" + days +
                "<adhocTasks>\n<task name=\"Wifi off\" location=\"\\Windows\" filename=\"WirelessOnOff.exe\" key=\"wifi\" />\n" +
                "<task name=\"Sleep\" location=\"\" filename=\"\" key=\"sleep\" />\n</adhocTasks>\n</profileTimer>\n");
        }

        /// <summary>The start of the minute that is offset minutes from now.</summary>
        public static DateTime Minute(int offset)
        {
            return DateTime.Today.AddMinutes(Math.Floor(DateTime.Now.TimeOfDay.TotalMinutes) + offset);
        }

        /// <summary>Whether sessions offset these minutes from now still fall on today.</summary>
        public static bool FitToday(params int[] offsets)
        {
            return offsets.All(o => Minute(o).Date == DateTime.Today);
        }

        public static string Session(int activate, int deactivate, string mode, int volume)
        {
            return "<session activate=\"" + Minute(activate).ToString("HH:mm") + "\" deactivate=\"" + Minute(deactivate).ToString("HH:mm") +
                "\" vibrate=\"" + (mode == "vibrate" ? "on" : "off") + "\" ring=\"" + (mode == "ring" ? "on" : "off") + "\" volume=\"" + volume + "\" />";
        }

        /// <summary>What CeRunAppAtTime in the coredll stand-in prints for this app and time.</summary>
        public string RunAt(string app, DateTime when)
        {
            return "CeRunAppAtTime(" + Folder + "\\" + app + ", " + when.ToString("yyyy-MM-dd HH:mm:ss") + ")";
        }

        public string Log
        {
            get { string path = Path.Combine(Folder, "pt.txt"); return File.Exists(path) ? File.ReadAllText(path) : ""; }
        }

        public string[] Queue(string kind)
        {
            return Directory.GetFiles(Folder, "*_" + kind + "_*").Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        public void Enqueue(string name, string content = "")
        {
            File.WriteAllText(Path.Combine(Folder, name), content);
        }

        /// <summary>Starts one of the programs as the device does, its stderr kept to be read.</summary>
        public Process Start(string exe)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, exe) + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>Runs one of the programs to its end and gives what it printed on stderr.</summary>
        public string Run(string exe)
        {
            using (Process process = Start(exe))
            {
                string stderr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return stderr;
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);

        /// <summary>What the device stand-ins, called in this process, print on stderr during the action.</summary>
        public static string Stderr(Action action)
        {
            string file = Path.GetTempFileName();
            int saved = dup(2), fd = open(file, 1 /* O_WRONLY */);
            dup2(fd, 2);
            close(fd);
            try { action(); }
            finally { dup2(saved, 2); close(saved); }
            string text = File.ReadAllText(file);
            File.Delete(file);
            return text;
        }

        /// <summary>Runs a test of the window on a thread of its own, so its timers and its exit stay there.</summary>
        public static void OnUiThread(Action body)
        {
            Exception failure = null;
            Thread thread = new Thread(() => { try { body(); } catch (Exception e) { failure = e; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                throw new TargetInvocationException(failure.Message, failure);
        }

        /// <summary>
        /// Runs the action and answers the message box that it shows; gives "caption: text" of
        /// that box, or null when none was shown.
        /// </summary>
        public static string Answer(DialogResult answer, Action action)
        {
            string shown = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box == null) return;
                timer.Stop();
                shown = box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.DialogResult = answer;
            };
            timer.Start();
            action();
            timer.Dispose();
            return shown;
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void Call(object owner, string name, params object[] args)
        {
            owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }
    }
}
