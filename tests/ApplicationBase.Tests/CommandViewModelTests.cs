using System;
using System.Collections.Generic;
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.ViewModel;
using Xunit;

namespace ApplicationBase.Tests
{
    public class CommandViewModelTests
    {
        [Fact]
        public void CommandRunsItsActionWhenThePredicateAllows()
        {
            var runs = new List<object>();
            // The predicate refuses null, and runs.Add records each parameter that Execute passes,
            // so runs shows exactly which calls got through.
            var vm = new CommandViewModel("Run", new RelayCommand(runs.Add, p => p != null));

            Assert.False(vm.Command.CanExecute(null));
            Assert.True(vm.Command.CanExecute(1));
            vm.Command.Execute(1);

            Assert.Equal(new object[] { 1 }, runs);
            // With no predicate given, CanExecute is true even for a null parameter.
            Assert.True(new RelayCommand(p => { }).CanExecute(null));
            Assert.Throws<ArgumentNullException>(() => new CommandViewModel("Run", null));
            Assert.Throws<ArgumentNullException>(() => new RelayCommand(null));
        }

        [Fact]
        public void FileSelectionStoresTheChosenPathAndNotifies()
        {
            string stored = "/old.prt";
            var writes = new List<string>();
            // The headless UI answers with its ModificationTargetPath "/new.prt". The setter
            // records "path|index", so an open picks "/new.prt|2": the preset index goes through
            // unchanged.
            var vm = new FileSelectionCommandViewModel("File", UserInteractionTests.Headless(), () => stored, (path, index) => { stored = path; writes.Add(path + "|" + index); })
            { SelectedExtensionIndex = 2 };
            var changed = new List<string>();
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            vm.Command.Execute(null);

            Assert.True(vm.IsOk);
            Assert.Equal(new[] { "/new.prt|2" }, writes);
            // A real change raises TargetFilePath, and only that, once.
            Assert.Equal(new[] { "TargetFilePath" }, changed);

            // The same path again: chosen (IsOk) but neither written nor notified.
            vm.Command.Execute(null);
            Assert.True(vm.IsOk);
            Assert.Single(writes);
            Assert.Single(changed);
        }

        [Fact]
        public void FileSelectionForSaveTakesTheChosenExtensionIndexBeforeThePath()
        {
            var writes = new List<string>();
            var vm = new FileSelectionCommandViewModel("Save", UserInteractionTests.Headless(), () => "/old.prt", (path, index) => writes.Add(path + "|" + index), forSave: true)
            { SelectedExtensionIndex = 2 };

            vm.Command.Execute(null);

            // For a save, the headless answer's index 0 replaces the preset 2 before the setter
            // runs, so the write gets "/new.prt|0".
            Assert.Equal(0, vm.SelectedExtensionIndex);
            Assert.Equal(new[] { "/new.prt|0" }, writes);
        }

        [Fact]
        public void CancelledFileSelectionResetsIsOk()
        {
            var writes = new List<string>();
            // IsOk starts true so that the test shows a cancel clearing it.
            var vm = new FileSelectionCommandViewModel("File", UserInteractionTests.Headless(cancel: true), () => "/old.prt", (path, index) => writes.Add(path)) { IsOk = true };

            vm.Command.Execute(null);

            Assert.False(vm.IsOk);
            Assert.Empty(writes);
        }

        [Fact]
        public void DirectorySelectionAsksWithTheTitleAndStoresOnlyAChange()
        {
            string stored = "/old";
            var writes = new List<string>();
            var ui = new UserInteraction();
            string askedWith = null;
            ui.DirectorySelectionFunc = (current, message) =>
            {
                askedWith = current + "|" + message;
                return new UserInteraction.DirectorySelectionResult { IsOk = true, SelectedPath = "/new" };
            };
            var vm = new DirectorySelectionCommandViewModel("Dir", ui, () => stored, path => { stored = path; writes.Add(path); }, "Choose");
            var changed = new List<string>();
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            vm.Command.Execute(null);
            // The second pick returns "/new", which equals the stored value, so nothing is written
            // or raised a second time.
            vm.Command.Execute(null);

            // askedWith holds the second call, whose current value is the "/new" stored by the
            // first.
            Assert.Equal("/new|Choose", askedWith);
            Assert.Equal(new[] { "/new" }, writes);
            Assert.Equal(new[] { "TargetDirectory" }, changed);
        }
    }
}
