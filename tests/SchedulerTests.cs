/*
 * Runs Scheduler.exe inside a Phone fixture and judges it by its stderr trace, its log and the
 * files left in its queue folder. Each test seeds the config and queue, runs the program, then
 * checks which sound call was made, which action file is queued with what volume, and whether a
 * wake-up call was set. The theory covers the choice of the next event, and the facts cover an
 * unreadable config and a queue with several first actions.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ProfileTimer.Tests
{
    public class SchedulerTests
    {
        // The choice of the next event: today's session is given in minutes from now
        // (activate, deactivate); the performed action is the queued 1_action_* file with its
        // volume, and the queued one holds the session's volume 2, the default's 4 or tomorrow's 1.
        [SkippableTheory]
        [InlineData("next session today", "ring", "3", 60, 120, "1_action_vibrate", 60, 0, "2")]
        [InlineData("next session today after a ring with no volume", "ring", "", 60, 120, "1_action_vibrate", 60, 0, "2")]
        [InlineData("end of the current session", "vibrate", "3", -60, 60, "1_action_ring", 60, 0, "4")]
        [InlineData("session past midnight", "silent", "3", -60, -120, "1_action_ring", -120, 1, "4")]
        [InlineData("tomorrow's first session", "ring", "3", -120, -60, "1_action_silent", 0, 1, "1")]
        public void PerformsTheQueuedActionAndQueuesTheNextEvent(string nextEvent, string performed, string volume, int activate, int deactivate,
            string expectedFile, int expectedMinute, int expectedDay, string expectedVolume)
        {
            // When FitToday reports that the offsets can't be laid out within today at the current
            // hour, the case is skipped rather than failed.
            Skip.IfNot(Phone.FitToday(activate, deactivate, 1), "the " + nextEvent + " can't be laid out within today at this hour");
            using (Phone phone = new Phone(Phone.Session(activate, deactivate, "vibrate", 2)))
            {
                phone.Enqueue("1_action_" + performed, volume);
                phone.Enqueue("2_task_sleep");
                // A zero minute stands for tomorrow at 08:00. Otherwise the offset from now is
                // moved by the day count, so the past-midnight case (-120, day 1) expects the
                // deactivate time on the next day.
                DateTime expected = expectedMinute == 0 ? DateTime.Today.AddDays(1).AddHours(8) : Phone.Minute(expectedMinute).AddDays(expectedDay);

                string stderr = phone.Run("Scheduler.exe");

                // Maps the performed action to the sound type seen in the SndSetSound trace: ring
                // 0, vibrate 2, silent 3.
                int soundType = performed == "ring" ? 0 : performed == "vibrate" ? 2 : 3;
                Assert.Contains("SndSetSound(0, " + soundType + ", 1)", stderr);
                // The audio refresh must appear only for a ring that carries a volume, so the
                // empty-volume case must not trigger it.
                Assert.Equal(performed == "ring" && volume != "", stderr.Contains("AudioUpdateFromRegistry()"));
                Assert.Contains("*Schedule executed*\tPerformed profile action on timed schedule [" + performed + "].", phone.Log);
                Assert.Equal(new[] { expectedFile }, phone.Queue("action"));
                Assert.Equal(expectedVolume, File.ReadAllText(Path.Combine(phone.Folder, expectedFile)));
                Assert.Equal(new[] { "2_task_sleep" }, phone.Queue("task"));
                // RunAt gives the trace that the wake-up call for the expected time should leave.
                Assert.Contains(phone.RunAt("Scheduler.exe", expected), stderr);
            }
        }

        [Fact]
        public void AConfigThatCannotBeReadKeepsTheActionAndSchedulesNothing()
        {
            // Replacing the numeric volume with "loud" makes reading the config fail with the
            // format error checked below.
            using (Phone phone = new Phone(Phone.OtherDaySession.Replace("volume=\"1\"", "volume=\"loud\"")))
            {
                phone.Enqueue("1_action_ring", "3");

                string stderr = phone.Run("Scheduler.exe");

                Assert.Contains("SndSetSound(0, 0, 1)", stderr);
                Assert.Contains("The following error occurred: Input string was not in a correct format.", phone.Log);
                Assert.Equal(new[] { "1_action_ring" }, phone.Queue("action"));
                Assert.DoesNotContain("CeRunAppAtTime", stderr);
            }
        }

        [Fact]
        public void SeveralFirstActionsAreAllDeletedAndNothingIsScheduled()
        {
            using (Phone phone = new Phone())
            {
                phone.Enqueue("1_action_ring", "3");
                phone.Enqueue("1_action_silent", "0");
                phone.Enqueue("2_action_vibrate", "0");

                using (System.Diagnostics.Process scheduler = phone.Start("Scheduler.exe"))
                {
                    // Polls up to 300 times at 100 ms, about 30 seconds, for the error line, then
                    // waits one more second so that an early exit would show.
                    for (int i = 0; i < 300 && !phone.Log.Contains("Action files were incorrectly configured. Please restart PT."); i++)
                        Thread.Sleep(100);
                    Thread.Sleep(1000);
                    // the message is shown: the box holds the program until it is answered
                    Assert.False(scheduler.HasExited);
                    // The kill ends the program held open by the box, so its stderr can then be
                    // read to the end.
                    scheduler.Kill();
                    string stderr = scheduler.StandardError.ReadToEnd();
                    Assert.Contains("Action files were incorrectly configured. Please restart PT.", phone.Log);
                    // Every action file is gone, the 2_ one included, and no sound was set.
                    Assert.Empty(phone.Queue("action"));
                    Assert.DoesNotContain("CeRunAppAtTime", stderr);
                    Assert.DoesNotContain("SndSetSound", stderr);
                }
            }
        }
    }
}
