/*
 * Drives PT's main form on its own STA thread in a freshly laid-out folder, answering its message
 * boxes and reaching its private controls by reflection. WithPT starts each test and captures the
 * startup notice along with what the native calls printed. The tests then check the tree, the
 * labels, the queued action and task files, the log, and the native calls made by timers, clicks
 * and menu items. Tests whose sessions are placed in minutes from now skip when those minutes
 * would fall outside today.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ProfileTimer.Tests
{
    /// <summary>PT's window, started as the program starts it: behind the donation notice.</summary>
    public class FrmUITests
    {
        /// <summary>
        /// Builds and shows the form on the UI thread, answering OK to the notice box that Show
        /// raises. It closes the form afterwards unless the test already disposed it, as exiting PT
        /// does.
        /// </summary>
        private static void WithPT(Action<frmUI, string, string> test)
        {
            Phone.OnUiThread(() =>
            {
                frmUI form = new frmUI();
                string notice = null;
                string stderr = Phone.Stderr(() => notice = Phone.Answer(DialogResult.OK, form.Show));
                try { test(form, notice, stderr); }
                finally { if (!form.IsDisposed) form.Close(); }
            });
        }

        private static string Text(frmUI form, string control)
        {
            return Phone.Field<Control>(form, control).Text;
        }

        /// <summary>
        /// Menu items are not controls, so they are clicked through PerformClick; pictures and
        /// other controls get their protected OnClick invoked, raising Click as a tap would.
        /// </summary>
        private static void Click(frmUI form, string control)
        {
            object item = Phone.Field<object>(form, control);
            if (item is MenuItem) ((MenuItem)item).PerformClick();
            else Phone.Call(item, "OnClick", EventArgs.Empty);
        }

        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void StartShowsTheDonationNoticeThenTheTreeAndLabels()
        {
            using (new Phone())
            WithPT((form, notice, stderr) =>
            {
                Assert.StartsWith("ProfileTimer: I have spent *many* hours developing PT.", notice);
                TreeView tree = Phone.Field<TreeView>(form, "tvTimerProfiles");
                // Index 2 is Monday's profile and index 9 the ad hoc tasks, whatever day today is.
                Assert.Equal(new[] { "version - 1.0", "default device options", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday",
                    "Saturday", "Sunday", "Adhoc Tasks" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                TreeNode session = tree.Nodes[2].Nodes[0];
                // A session label gives its number, both times in short time format and the
                // length: 08:00 to 09:00 shows as 60 mins.
                Assert.Equal("#1: " + DateTime.Today.AddHours(8).ToShortTimeString() + " - " + DateTime.Today.AddHours(9).ToShortTimeString() +
                    " (60 mins)", session.Text);
                Assert.Equal("volume - 1", session.Nodes[0].Text);
                Assert.Equal(new[] { "task - Wifi off", "task - Sleep" }, tree.Nodes[9].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal("Today is " + DateTime.Today.DayOfWeek + ", " + DateTime.Today.ToShortDateString(), Text(form, "lblToday"));
                Assert.Matches(@"^Next event: (Activate|Deactivate) \S+.* \(\d+ mins\)$", Text(form, "lblNextEvent"));
                Assert.Equal("Power: 100% Temp: 25°c Voltage: 4000mV", Text(form, "lblBattery"));
                Assert.Equal("No task queued (select from list)", Text(form, "lblInfoPanel"));
            });
        }

        [SkippableFact]
        public void StartInsideASessionAppliesItAndQueuesItsEnd()
        {
            // The session runs from an hour ago to an hour ahead and must fit within today, or the
            // weekday test in DetermineNextAction would fail.
            Skip.IfNot(Phone.FitToday(-60, 60), "a session around now can't be laid out within today at this hour");
            using (Phone phone = new Phone(Phone.Session(-60, 60, "vibrate", 2)))
            WithPT((form, notice, stderr) =>
            {
                // Starting inside a vibrate session applies it at once: sound type 2, volume 2 in
                // both registry values, then the audio refresh.
                Assert.Contains("SndSetSound(0, 2, 1)", stderr);
                Assert.Contains("AudioUpdateFromRegistry()", stderr);
                Assert.Equal(2, Registry.CurrentUser.OpenSubKey(@"ControlPanel\Volume").GetValue("Volume"));
                Assert.Equal(2, Registry.CurrentUser.OpenSubKey(@"ControlPanel\SoundCategories\Ring").GetValue("InitVol"));
                Assert.Contains("*Immediate event run*\tInternal profile action run from PT [vibrate].", phone.Log);
                // Only the session's end is queued: an action back to ring carrying the default
                // volume 4, with a single Scheduler launch set for that end.
                Assert.Equal(new[] { "1_action_ring" }, phone.Queue("action"));
                Assert.Equal("4", System.IO.File.ReadAllText(System.IO.Path.Combine(phone.Folder, "1_action_ring")));
                Assert.Equal(1, Count(stderr, "CeRunAppAtTime"));
                Assert.Contains(phone.RunAt("Scheduler.exe", Phone.Minute(60)), stderr);
                Assert.StartsWith("Next event: Deactivate " + Phone.Minute(60).ToShortTimeString(), Text(form, "lblNextEvent"));
            });
        }

        [SkippableFact]
        public void StartBeforeASessionAppliesTheDefaultsAndQueuesOneActionHoweverOftenTheTimerTicks()
        {
            Skip.IfNot(Phone.FitToday(60, 120), "a session still ahead today can't be laid out at this hour");
            using (Phone phone = new Phone(Phone.Session(60, 120, "vibrate", 2)))
            WithPT((form, notice, startStderr) =>
            {
                string stderr = Phone.Stderr(() =>
                {
                    // At 20 ms the profile timer ticks many times in this loop of about a second,
                    // and none of those ticks may queue another action or schedule another launch.
                    Phone.Field<System.Windows.Forms.Timer>(form, "m_TimerForProfile").Interval = 20;
                    for (int i = 0; i < 50; i++) { Application.DoEvents(); Thread.Sleep(20); }
                });
                // The battery status call is counted as the sign that ticks ran.
                Assert.True(Count(stderr, "GetSystemPowerStatusEx2") > 5, "the timer did not tick");
                // Before the session, start applies the defaults (type 0, ring on) and queues only
                // the session's vibrate start, launched an hour from now.
                Assert.Contains("SndSetSound(0, 0, 1)", startStderr);
                Assert.Contains("*Immediate event run*\tInternal profile action run from PT [ring].", phone.Log);
                Assert.Equal(new[] { "1_action_vibrate" }, phone.Queue("action"));
                Assert.Equal(1, Count(startStderr + stderr, "CeRunAppAtTime"));
                Assert.Contains(phone.RunAt("Scheduler.exe", Phone.Minute(60)), startStderr);
            });
        }

        [Fact]
        public void TheTimerRunsEveryTimerUpdateIntervalMinutes()
        {
            using (new Phone(timerUpdateInterval: 2))
            WithPT((form, notice, stderr) =>
            {
                System.Windows.Forms.Timer timer = Phone.Field<System.Windows.Forms.Timer>(form, "m_TimerForProfile");
                Assert.True(timer.Enabled);
                // The config's interval is in minutes, so 2 becomes 120000 ms.
                Assert.Equal(2 * 60000, timer.Interval);
            });
        }

        [SkippableFact]
        public void AfterTodaysLastSessionTheTimerMovesToTomorrowsProfile()
        {
            // The session ends within the next minute, so the test waits past that deactivation
            // for the timer to move on.
            Skip.IfNot(Phone.FitToday(-60, 1), "a session ending in the next minute can't be laid out within today at this hour");
            using (Phone phone = new Phone(Phone.Session(-60, 1, "silent", 0)))
            WithPT((form, notice, stderr) =>
            {
                Assert.StartsWith("Next event: Deactivate " + Phone.Minute(1).ToShortTimeString(), Text(form, "lblNextEvent"));
                // Clearing the label lets the loop tell when a tick has refreshed it after the
                // move to tomorrow.
                Phone.Field<Label>(form, "lblToday").Text = "";
                string tomorrow = "Next event: Activate " + DateTime.Today.AddHours(8).ToShortTimeString();
                // Polls up to 900 times at 100 ms, about 90 seconds, pumping messages so the
                // form's timer can run. Tomorrow's profile starts at 08:00, like every day but
                // today.
                for (int i = 0; i < 900 && !(Text(form, "lblNextEvent").StartsWith(tomorrow) && Text(form, "lblToday") != ""); i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
                Assert.StartsWith(tomorrow, Text(form, "lblNextEvent"));
                Assert.StartsWith("Today is " + DateTime.Today.DayOfWeek, Text(form, "lblToday"));
            });
        }

        [Fact]
        public void RingerPicturesAndMenuItemsSetTheRinger()
        {
            using (new Phone())
            WithPT((form, notice, startStderr) =>
            {
                string stderr = Phone.Stderr(() =>
                {
                    // Pictures and menu items, in the order on, vibrate, off, must each map to
                    // sound types 0, 2 and 3.
                    foreach (string control in new[] { "picRingOn", "picVibrate", "picOff", "miOn", "miVibrate", "miOff" })
                        Click(form, control);
                });
                Assert.Equal(new[] { "0", "2", "3", "0", "2", "3" },
                    Regex.Matches(stderr, @"SndSetSound\(0, (\d), 1\)").Cast<Match>().Select(m => m.Groups[1].Value));
            });
        }

        [Fact]
        public void LightOffTurnsTheScreenOff()
        {
            using (new Phone())
            WithPT((form, notice, startStderr) =>
            {
                string stderr = Phone.Stderr(() => { Click(form, "miLightOff"); Click(form, "picLight"); });
                // The menu item and the picture each issue the forced user-idle request named
                // ScreenOff.
                Assert.Equal(2, Count(stderr, "SetSystemPowerState(ScreenOff, 0x01000000, 0x00001000)"));
            });
        }

        [Fact]
        public void SoftResetResetsOnlyOnYes()
        {
            using (new Phone())
            WithPT((form, notice, startStderr) =>
            {
                // The confirm box is answered No, then Yes; only Yes issues the forced reset.
                string no = Phone.Stderr(() => Assert.StartsWith("Soft reset - confirm: ", Phone.Answer(DialogResult.No, () => Click(form, "miSoftReset"))));
                string yes = Phone.Stderr(() => Phone.Answer(DialogResult.Yes, () => Click(form, "miSoftReset")));
                Assert.DoesNotContain("SetSystemPowerState", no);
                Assert.Contains("SetSystemPowerState((null), 0x00800000, 0x00001000)", yes);
            });
        }

        [Fact]
        public void AboutShowsTheAssemblyVersion()
        {
            using (new Phone())
            WithPT((form, notice, startStderr) =>
            {
                Assert.Equal("PT - info: version: " + typeof(frmUI).Assembly.GetName().Version + "\nby Sam Carter",
                    Phone.Answer(DialogResult.OK, () => Click(form, "miAbout")));
            });
        }

        [SkippableFact]
        public void ViewLogOpensTheLogWithTheShell()
        {
            using (Phone phone = new Phone())
            {
                // A script named xdg-open is put first on PATH. It writes the path it is given
                // next to itself, showing which file View log asked the shell to open.
                string opener = System.IO.Path.Combine(phone.Folder, "xdg-open");
                System.IO.File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" > \"$0.out\"\n");
                System.Diagnostics.Process.Start("chmod", "+x " + opener).WaitForExit();
                string path = Environment.GetEnvironmentVariable("PATH");
                // PATH is restored in finally because the environment is shared by every test in
                // this process.
                Environment.SetEnvironmentVariable("PATH", phone.Folder + ":" + path);
                bool shellExecuteBroken = false;
                try
                {
                    WithPT((form, notice, stderr) =>
                    {
                        // A Win32Exception means shell execute failed before reaching the script;
                        // under Mono the test is then skipped rather than failed.
                        try { Click(form, "miViewLog"); }
                        catch (Win32Exception) { shellExecuteBroken = true; }
                    });
                }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
                // Mono 6.8 never reaches xdg-open for a document: its shell execute gives up after finding it
                Skip.If(shellExecuteBroken && Type.GetType("Mono.Runtime") != null, "this Mono hands no document to xdg-open");
                // The script runs as its own process, so its output may appear only after a delay
                // of up to ten seconds.
                for (int i = 0; i < 100 && !System.IO.File.Exists(opener + ".out"); i++) Thread.Sleep(100);
                Assert.Equal(phone.Folder + "\\pt.txt", System.IO.File.ReadAllText(opener + ".out").Trim());
            }
        }

        [Fact]
        public void SelectingATaskShowsSetWhichQueuesItForEvvivan()
        {
            using (Phone phone = new Phone())
            WithPT((form, notice, startStderr) =>
            {
                TreeView tree = Phone.Field<TreeView>(form, "tvTimerProfiles");
                Control set = Phone.Field<Control>(form, "butSet"), minutes = Phone.Field<Control>(form, "numMins");
                // Only a task node shows the Set button and the minutes box; selecting a day hides
                // them again.
                tree.SelectedNode = tree.Nodes[9].Nodes[0];
                Assert.True(set.Visible && minutes.Visible);
                tree.SelectedNode = tree.Nodes[2];
                Assert.False(set.Visible || minutes.Visible);
                Assert.Equal("No task queued (select from list)", Text(form, "lblInfoPanel"));

                tree.SelectedNode = tree.Nodes[9].Nodes[0];
                ((NumericUpDown)minutes).Value = 5;
                DateTime expected = DateTime.Now.AddMinutes(5);
                string stderr = Phone.Stderr(() => ((Button)set).PerformClick());

                // The task's key from config names the file, and it takes number 1 because the
                // queue was empty.
                Assert.Equal(new[] { "1_task_wifi" }, phone.Queue("task"));
                // closed, so Evvivan can delete it
                System.IO.File.Open(System.IO.Path.Combine(phone.Folder, "1_task_wifi"), System.IO.FileMode.Open,
                    System.IO.FileAccess.ReadWrite, System.IO.FileShare.None).Dispose();
                // The trace gives the launched program and its time, which must lie within two
                // seconds of five minutes after the click.
                Match run = Regex.Match(stderr, @"CeRunAppAtTime\((.*), (.*)\)");
                Assert.Equal(phone.Folder + "\\Evvivan.exe", run.Groups[1].Value);
                Assert.InRange(DateTime.Parse(run.Groups[2].Value), expected.AddSeconds(-2), expected.AddSeconds(2));
                Assert.Contains("Queued task 'wifi' at ", phone.Log);
                Assert.StartsWith("Queued task 'wifi' at ", Text(form, "lblInfoPanel"));
                Assert.False(set.Visible);
            });
        }

        [Theory]
        [InlineData(DialogResult.Yes)]
        [InlineData(DialogResult.No)]
        [InlineData(DialogResult.Cancel)]
        public void KillPT(DialogResult answer)
        {
            using (Phone phone = new Phone())
            WithPT((form, notice, startStderr) =>
            {
                // The task is queued after start so the test can see whether exiting clears it.
                phone.Enqueue("1_task_sleep");
                int applied = Count(phone.Log, "*Immediate event run*");
                string stderr = Phone.Stderr(() => Phone.Answer(answer, () => Click(form, "miKillPT")));

                // Yes applies the default profile once more (ring on, type 0) before exiting; No
                // exits without applying it; Cancel does neither.
                Assert.Equal(answer == DialogResult.Yes ? applied + 1 : applied, Count(phone.Log, "*Immediate event run*"));
                Assert.Equal(answer == DialogResult.Yes, stderr.Contains("SndSetSound(0, 0, 1)"));
                bool exits = answer != DialogResult.Cancel;
                // Exiting deletes every action and task file, clears the tray icon field and
                // leaves the form not visible.
                Assert.Equal(exits, phone.Queue("action").Length == 0 && phone.Queue("task").Length == 0);
                Assert.Equal(exits, Phone.Field<object>(form, "notifyIcon") == null);
                Assert.Equal(exits, !form.Visible);
            });
        }

        [Fact]
        public void ClickingTheTrayIconBringsTheWindowBack()
        {
            using (new Phone())
            WithPT((form, notice, startStderr) =>
            {
                form.Hide();
                // The tray icon wraps a Windows Forms NotifyIcon. Invoking that icon's protected
                // OnClick raises the click PT answers by showing the form again.
                object tray = Phone.Field<object>(Phone.Field<object>(form, "notifyIcon"), "m_trayIcon");
                Phone.Call(tray, "OnClick", EventArgs.Empty);
                Assert.True(form.Visible);
            });
        }
    }
}
