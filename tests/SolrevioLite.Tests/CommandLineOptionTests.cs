/*
 * Parses sample command lines into option objects through the shared CmdLine environment and
 * checks values, defaults and a rejected value.
 */
using System;
using CmdLine;
using Elysium.SolrevioLite.Model;
using Xunit;

namespace SolrevioLite.Tests
{
    /// <summary>
    /// SolrevioProc and JobScheduler read their switches through CmdLine.CommandLine (a static environment),
    /// so every test that parses shares one collection and runs alone.
    /// </summary>
    [Collection("CommandLine")]
    public class CommandLineOptionTests
    {
        /// <summary>
        /// Sets the static CmdLine environment before parsing, which is why the class sits in the
        /// shared collection; args[0] is taken as the program.
        /// </summary>
        internal static T Parse<T>(params string[] args) where T : new()
        {
            CommandLine.CommandEnvironment = new JobSchedulerOption.CommandEnvironment(args);
            return CommandLine.Parse<T>();
        }

        [Fact]
        public void SolrevioProcCommandLineBecomesAnOption()
        {
            // A bare switch such as /UILessMode sets true, /DryRun:False sets false, and numbers
            // are converted to ints.
            var option = Parse<SolrevioProcOption>("SolrevioProc.exe", "/Command:Convert", @"/InputPath:C:\in\a b.prt", "/UILessMode",
                "/DryRun:False", "/FileTypeIndex:3", "/User:2");

            Assert.Equal(SolrevioProcOption.CommandType.Convert, option.Command);
            Assert.Equal(@"C:\in\a b.prt", option.InputPath);
            Assert.True(option.UILessMode);
            Assert.False(option.DryRun);
            Assert.Equal(3, option.FileTypeIndex);
            Assert.Equal(2, option.User);
        }

        [Fact]
        public void AbsentSwitchesTakeTheirDefaults()
        {
            // argument 0 is the program, even when it looks like a switch
            var option = Parse<SolrevioProcOption>("/Command:Exit");

            // Its only argument is taken as the program, so Command falls back to About,
            // FileTypeIndex to -1, the menu folder name to an empty string and InputPath to null.
            Assert.Equal(SolrevioProcOption.CommandType.About, option.Command);
            Assert.Equal(-1, option.FileTypeIndex);
            Assert.Equal("", option.DirectoryNameInProgramMenu);
            Assert.Null(option.InputPath);
        }

        [Fact]
        public void AWrongValueIsRefused()
        {
            var ex = Assert.Throws<FormatException>(() => Parse<SolrevioProcOption>("SolrevioProc.exe", "/Command:Convert", "/FileTypeIndex:abc"));
            // The FormatException names the switch whose value, abc here, is not a number.
            Assert.Contains("FileTypeIndex", ex.Message);
        }
    }
}
