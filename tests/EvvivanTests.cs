/*
 * Runs Evvivan.exe as its own process against a queue of task files. The log lines and the native
 * calls printed on stderr show that each run carries out only task number 1 and renumbers the rest
 * down by one.
 */
using System;
using Xunit;

namespace ProfileTimer.Tests
{
    public class EvvivanTests
    {
        [Fact]
        public void RunsTheFirstQueuedTaskThenRenumbersTheRest()
        {
            using (Phone phone = new Phone())
            {
                phone.Enqueue("1_task_wifi");
                phone.Enqueue("2_task_sleep");
                phone.Enqueue("3_task_Notes");

                // The wifi task's program is absent from the device, so this run only logs that,
                // yet still drops the task from the queue.
                phone.Run("Evvivan.exe");
                Assert.Contains("Evvivan couldnt disconnect wifi - '\\Windows\\WirelessOnOff.exe' not present on device.", phone.Log);
                Assert.Equal(new[] { "1_task_sleep", "2_task_Notes" }, phone.Queue("task"));

                string stderr = phone.Run("Evvivan.exe");
                Assert.Contains("SetSystemPowerState((null), 0x00200000, 0x00001000)", stderr);
                Assert.Contains("Evvivan is setting device into Sleep mode as per task request.", phone.Log);
                Assert.Equal(new[] { "1_task_Notes" }, phone.Queue("task"));

                stderr = phone.Run("Evvivan.exe");
                Assert.Contains("FindWindow(Notes, (null))", stderr);
                Assert.Contains("FindWindow((null), Notes)", stderr);
                Assert.Contains("SendMessage((nil), 16, 0, 0)", stderr);
                Assert.Contains("Evvivan attempted to close 'Notes', return code was '0'.", phone.Log);
                Assert.Empty(phone.Queue("task"));
            }
        }

        [Fact]
        public void WithNoTaskQueuedNothingChanges()
        {
            using (Phone phone = new Phone())
            {
                // With no file numbered 1, nothing is run: an error is logged and the queue keeps
                // its file with its number unchanged.
                phone.Enqueue("2_task_sleep");

                string stderr = phone.Run("Evvivan.exe");

                Assert.Contains("Evvivan Error : ", phone.Log);
                Assert.Equal(new[] { "2_task_sleep" }, phone.Queue("task"));
                Assert.DoesNotContain("SetSystemPowerState", stderr);
            }
        }
    }
}
