/*
 * Pins down what UserInteraction does when no one is there to answer. In headless mode each
 * selection call passes ModificationTargetPath to its callback instead of showing a dialog,
 * Confirm answers without asking, and notifications are dropped. Each test builds its own
 * instance, so no state is shared between tests. Outside headless mode, a DirectorySelectionFunc
 * stands in for the dialog.
 */
using System;
using System.Collections.Generic;
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.Model;
using Xunit;

namespace ApplicationBase.Tests
{
    public class UserInteractionTests
    {
        /// <summary>
        /// Fixes the target path so that assertions can look for it; cancel sets
        /// CancelOnHeadlessMode.
        /// </summary>
        internal static UserInteraction Headless(bool cancel = false) =>
            new UserInteraction { HeadlessMode = true, CancelOnHeadlessMode = cancel, ModificationTargetPath = "/new.prt" };

        [Fact]
        public void HeadlessSelectionTakesTheModificationTargetPath()
        {
            var ui = Headless();
            string file = null, saved = null, directory = null;
            int index = -1;

            ui.SelectFile("/old.prt", path => file = path, null, null);
            ui.SelectFileForSave("/old.prt", (path, i) => { saved = path; index = i; }, null, 3);
            Assert.True(ui.SelectDirectory("/old", path => directory = path, "title"));

            Assert.Equal("/new.prt", file);
            Assert.Equal("/new.prt", saved);
            // The save callback gets index 0 even though 3 was passed as the last argument.
            Assert.Equal(0, index);
            Assert.Equal("/new.prt", directory);
        }

        [Fact]
        public void CancelOnHeadlessModeSkipsFileSelectionButNotDirectorySelection()
        {
            var ui = Headless(cancel: true);
            var calls = new List<string>();

            ui.SelectFile("/old.prt", calls.Add, null, null);
            ui.SelectFileForSave("/old.prt", (path, i) => calls.Add(path), null, 1);
            ui.SelectDirectory("/old", calls.Add, "title");

            // With cancel on, SelectFile and SelectFileForSave return without calling their
            // actions, while SelectDirectory still hands over the target path.
            Assert.Equal(new[] { "/new.prt" }, calls);
        }

        [Fact]
        public void HeadlessFileSelectionSwallowsTheActionsException()
        {
            var ui = Headless();

            // The test passes as long as neither call throws.
            ui.SelectFile("", path => throw new InvalidOperationException(), null, null);
            ui.SelectFileForSave("", (path, i) => throw new InvalidOperationException(), null, 1);
        }

        [Fact]
        public void HeadlessConfirmAnswersWithTheCallbackOrYes()
        {
            var ui = Headless();

            Assert.True(ui.Confirm("text", "caption"));
            // With no callback the answer is yes; a supplied callback's result is returned as it
            // is.
            Assert.False(ui.Confirm("text", "caption", () => false));
        }

        [Fact]
        public void NotificationsReachTheNotifierOnlyOutsideHeadlessMode()
        {
            var infos = new List<string>();
            var ui = new UserInteraction { Notifier = new Notifier { NotifyInfoAction = (m, c) => infos.Add(c + ":" + m) } };

            ui.NotifyInfo("i", "1");
            // Without an error action, errors fall back to the info action.
            ui.NotifyError("e", "2");
            ui.HeadlessMode = true;
            ui.NotifyInfo("x", "3");
            ui.NotifyError("y", "4");

            // Once HeadlessMode is set, neither info nor error reaches the notifier.
            Assert.Equal(new[] { "1:i", "2:e" }, infos);
        }

        [Fact]
        public void DirectorySelectionFuncReplacesTheDialog()
        {
            var ui = new UserInteraction();
            string chosen = null;
            var asked = new List<string>();
            UserInteraction.DirectorySelectionResult answer = null;
            ui.DirectorySelectionFunc = (current, message) => { asked.Add(current + "|" + message); return answer; };

            // A null result from the func counts as a cancel, and a result whose IsOk is still
            // false does not call the action either, as the null chosen below shows.
            Assert.False(ui.SelectDirectory("/old", path => chosen = path, "pick"));
            answer = new UserInteraction.DirectorySelectionResult { SelectedPath = "/new" };
            Assert.False(ui.SelectDirectory("/old", path => chosen = path, "pick"));
            Assert.Null(chosen);
            answer.IsOk = true;
            Assert.True(ui.SelectDirectory("/old", path => chosen = path, "pick"));

            Assert.Equal("/new", chosen);
            Assert.Equal("/old|pick", asked[0]);
        }
    }
}
