/*
 * Tests the scheduling helpers in process. It checks which action comes next for sessions placed
 * in minutes around now, and how queue files are numbered, created, removed and renumbered in a
 * fresh folder.
 */
using System;
using System.IO;
using MT.Common;
using Xunit;

namespace ProfileTimer.Tests
{
    public class MethodsTests
    {
        /// <summary>
        /// Offsets are minutes from now. With activate -60 and deactivate -120, the deactivate is
        /// earlier, so the session runs past midnight and now lies inside it. A day of 1 gives
        /// tomorrow's weekday, which always waits for activation.
        /// </summary>
        [SkippableTheory]
        [InlineData("before the session", 60, 120, 0, Declarations.Action.AT_ACTIVATE)]
        [InlineData("inside the session", -60, 60, 0, Declarations.Action.AT_DEACTIVATE)]
        [InlineData("after the session", -120, -60, 0, Declarations.Action.AT_ACTIVATE)]
        [InlineData("inside a session past midnight", -60, -120, 0, Declarations.Action.AT_DEACTIVATE)]
        [InlineData("tomorrow's profile", -60, 60, 1, Declarations.Action.AT_ACTIVATE)]
        public void DetermineNextAction(string when, int activate, int deactivate, int day, Declarations.Action expected)
        {
            // Skipped near midnight, when an offset would fall on another day and the times of day
            // would lose their order.
            Skip.IfNot(Phone.FitToday(activate, deactivate), when + " can't be laid out within today at this hour");
            Assert.Equal(expected, Methods.DetermineNextAction(Phone.Minute(activate).TimeOfDay, Phone.Minute(deactivate).TimeOfDay,
                DateTime.Today.AddDays(day).DayOfWeek));
        }

        [Fact]
        public void CreateDeleteRenumberLeavesOneFirstActionAfterTheQueue()
        {
            using (Phone phone = new Phone())
            {
                Assert.Equal("1", Methods.GetNextActionFilePrefix(phone.Folder, "_action_"));
                phone.Enqueue("1_action_vibrate", "0");
                phone.Enqueue("3_task_sleep");
                // Prefixes compare as numbers, so 10 outranks 3 and the next task number is 11,
                // not 4.
                phone.Enqueue("10_task_wifi");
                Assert.Equal("2", Methods.GetNextActionFilePrefix(phone.Folder, "_action_"));
                Assert.Equal("11", Methods.GetNextActionFilePrefix(phone.Folder, "_task_"));

                Methods.CreateActionFile(Methods.GetActionFileName("ring"), 5);
                File.Delete(Path.Combine(phone.Folder, "1_action_vibrate"));
                // Once 1_action_vibrate is deleted, the new 2_action_ring moves down to 1, and the
                // task files go from 3 and 10 to 2 and 9.
                Methods.DecrementFilesNames("_action_");
                Methods.DecrementFilesNames("_task_");

                Assert.Equal(new[] { "1_action_ring" }, phone.Queue("action"));
                Assert.Equal(new[] { "2_task_sleep", "9_task_wifi" }, phone.Queue("task"));
                Assert.Equal(5, Methods.GetDesiredVolume(Path.Combine(phone.Folder, "1_action_ring")));
                phone.Enqueue("2_action_silent");
                Assert.Equal(-1, Methods.GetDesiredVolume(Path.Combine(phone.Folder, "2_action_silent")));
            }
        }
    }
}
