/*
 * Checks that each Create call on Tracking.Factory gives its own file in the directory. It also
 * checks that a Tracking disposed by its using block still accepts writes, and that these land
 * after its End text.
 */
using System;
using System.IO;
using Elysium.ApplicationBase.Model;
using Xunit;

namespace AtsScenario.Tests
{
    public class TrackingTests
    {
        [Fact]
        public void EachTrackingWritesItsOwnFileAndStaysUsableAfterDispose()
        {
            var directory = Path.Combine(Path.GetTempPath(), "tracking_" + Guid.NewGuid().ToString("N"), "tracking");
            var factory = new Tracking.Factory(directory);
            Tracking kept;
            using (Tracking tracking = factory.Create("RunAtsScenario"))
            {
                tracking.Info("Starting scenario : {0}", "a.scn");
                kept = tracking;
            }
            // A queued job still holds the tracking after the using block.
            kept.Error(new InvalidOperationException("late failure"));
            using (factory.Create("RunAtsScenario"))
            {
            }

            var files = Directory.GetFiles(directory);
            // Two Create calls give two files; the test relies on the sorted names putting the
            // first tracking's file at index 0.
            Assert.Equal(2, files.Length);
            Array.Sort(files);
            var text = File.ReadAllText(files[0]);
            Assert.Contains("Starting scenario : a.scn", text);
            Assert.Contains("late failure", text);
            Assert.True(text.IndexOf("End") < text.IndexOf("late failure"));
            // Deletes the per-test parent folder, not just the tracking folder.
            Directory.Delete(Path.GetDirectoryName(directory), true);
        }
    }
}
